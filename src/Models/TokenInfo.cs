/*
 * Holds a token's descriptive data together with a balance and a unit price. CanSell and
 * LiquidityFee are nullable so that they can stay unset.
 */
using TalreDor.Enums;
using Nethereum.Contracts;
using Newtonsoft.Json;
using System.Numerics;
using Li.Common.Helper;
using Newtonsoft.Json.Converters;

namespace TalreDor.Models
{
    public class TokenInfo
    {
        public string Chain { get; set; }
        public string Name { get; set; }
        public string Symbol { get; set; }
        public string Address { get; set; }
        public int Decimals { get; set; }
        public decimal Value { get; set; }
        public decimal Price { get; set; }
        /// <summary>
        /// Computed on each read and has no setter; for example, Value 2.5 and Price 4 give 10.
        /// </summary>
        public decimal Total => Value * Price;
        public string Logo { get; set; }
        public bool? CanSell { get; set; }
        public decimal? LiquidityFee { get; set; }
    }
}
