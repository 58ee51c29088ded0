/*
 * Defines Nethereum ABI message types for calls to token contracts. Each FunctionMessage subclass
 * names one contract function and its return type, and its properties become call arguments
 * encoded in the order given by their Parameter index. TransferEvent describes the Transfer log so
 * that it can be decoded from event data.
 */
using Nethereum.Web3;
using System.Numerics;
using Nethereum.Hex.HexTypes;
using Nethereum.ABI.FunctionEncoding.Attributes;
using Nethereum.Contracts;

namespace TalreDor.Models
{
    [Function("balanceOf", "uint256")]
    public class BalanceOfFunction : FunctionMessage
    {
        [Parameter("address", "_owner", 1)]
        public string Owner { get; set; }
    }


    [Function("transfer", "bool")]
    public class TransferFunction : FunctionMessage
    {
        [Parameter("address", "_to", 1)]
        public string To { get; set; }

        /// <summary>
        /// A raw integer in the token's smallest unit; no scaling by decimals happens here.
        /// </summary>
        [Parameter("uint256", "_value", 2)]
        public BigInteger TokenAmount { get; set; }
    }


    /// <summary>
    /// Encodes one sender and two recipient/amount pairs, five arguments in all, ordered by the
    /// indexes 1 to 5.
    /// </summary>
    [Function("batchTransfer", "bool")]
    public class BatchTransferFunction : FunctionMessage
    {
        [Parameter("address", "_from", 1)]
        public string From { get; set; }

        [Parameter("address", "_to1", 2)]
        public string To1 { get; set; }

        [Parameter("uint256", "_value1", 3)]
        public BigInteger value1 { get; set; }

        [Parameter("address", "_to2", 4)]
        public string To2 { get; set; }

        [Parameter("uint256", "_value2", 5)]
        public BigInteger value2 { get; set; }

    }

    [Function("symbol", "string")]
    public class SymbolOfFunction : FunctionMessage
    { }

    [Function("decimals", "uint256")]
    public class DecimalsOfFunction : FunctionMessage
    { }

    [Function("name", "string")]
    public class NameOfFunction : FunctionMessage
    { }

    [Function("totalSupply", "uint256")]
    public class TotalSupplyOfFunction : FunctionMessage
    { }

    [Function("owner", "address")]
    public class OwnerOfFunction : FunctionMessage
    { }

    /// <summary>
    /// Reads the contract's swapAndLiquifyEnabled flag as a boolean.
    /// </summary>
    [Function("swapAndLiquifyEnabled", "bool")]
    public class CanSellOfFunction : FunctionMessage
    { }

    [Function("_liquidityFee", "uint256")]
    public class LiquidityFeeOfFunction : FunctionMessage
    { }


    //event Transfer(address indexed _from, address indexed _to, uint256 _value);
    [Nethereum.ABI.FunctionEncoding.Attributes.Event("Transfer")]
    public class TransferEvent : IEventDTO
    {
        /// <summary>
        /// From and To are indexed, so they are read from the log topics. Value is not indexed and
        /// comes from the log data.
        /// </summary>
        [Parameter("address", "_from", 1, true)]
        public string From { get; set; }

        [Parameter("address", "_to", 2, true)]
        public string To { get; set; }

        [Parameter("uint256", "_value", 3, false)]
        public BigInteger Value { get; set; }
    }

}
