/*
 * Defines the record kept for each chain transaction, with enums for its type and its status, and
 * a set of optional filters for searching these records. Transactions stores the chain, token,
 * addresses, amount, gas data and block position. It also holds flags and a counter that mark
 * follow-up work such as collection, gas top-up and push delivery.
 */
using TalreDor.Enums;
using System;
using Newtonsoft.Json;
using Li.Common;

namespace TalreDor.Models
{
    public enum TransactionType
    {
        /// <summary>
        /// 充值
        /// </summary>
        Despoit = 0,
        /// <summary>
        /// 注入
        /// </summary>
        Gas = 1,
        /// <summary>
        /// 归集
        /// </summary>
        Collection = 2,
        /// <summary>
        /// 提现
        /// </summary>
        Withdraw = 3,
        /// <summary>
        /// 手续费
        /// </summary>
        Fee = 4,
        /// <summary>
        /// 黑金归集
        /// </summary>
        BlackGold = 5
    }

    /// <summary>
    /// The failure outcomes take negative values (Timeout is -2, Failed is -1), and 0 to 2 run from
    /// pending through confirming to success.
    /// </summary>
    public enum TransactionStatus
    {
        /// <summary>
        /// 超时
        /// </summary>
        Timeout = -2,
        /// <summary>
        /// 失败
        /// </summary>
        Failed = -1,
        /// <summary>
        /// 待处理
        /// </summary>
        Pending = 0,
        /// <summary>
        /// 确认中
        /// </summary>
        Comfirming = 1,
        /// <summary>
        /// 成功
        /// </summary>
        Success = 2
    }

    /// <summary>
    /// 交易数据
    /// </summary>
    public class Transactions
    {
        public int Id { get; set; }

        /// <summary>
        /// Every new instance gets a fresh GUID in "N" format: 32 hex digits with no hyphens.
        /// </summary>
        public string TxGuid { get; set; } = Guid.NewGuid().ToString("N");

        public int MerchantId { get; set; }

        public ChainTypes ChainType { get; set; }

        public int TokenId { get; set; }

        public string TokenSymbol { get; set; }

        public string BlockHash { get; set; }

        //归集地址，提币地址
        public string Address { get; set; }

        public string TxHash { get; set; }

        /// <summary>
        /// Nullable, so a record can exist without a block number. Timestamp below is nullable in
        /// the same way.
        /// </summary>
        public long? BlockNumber { get; set; }

        /// <summary>
        /// 币转出地址
        /// </summary>
        public string From { get; set; }

        /// <summary>
        /// 币转入地址
        /// </summary>
        public string To { get; set; }

        /// <summary>
        /// 币金额
        /// </summary>
        public decimal Value { get; set; }

        public int GasPrice { get; set; }

        public int GasUsed { get; set; }

        public decimal Fee { get; set; }

        public TransactionStatus Status { get; set; }

        public long? Timestamp { get; set; }

        public TransactionType Type { get; set; }

        public int Nonce { get; set; }

        /// <summary>
        /// Derived from the enum on each read. A value outside the enum yields its number as text,
        /// for example "7".
        /// </summary>
        public string TypeName => Type.ToString();

        public string StatusName => Status.ToString();

        public string Remark { get; set; }

        public string TradeNo { get; set; }

        public DateTime? CreateTime { get; set; }

        public DateTime? UpdateTime { get; set; }

        public bool NeedCollect { get; set; }

        public bool NeedGas { get; set; }

        public bool NeedPush { get; set; }

        public int PushCount { get; set; }

        public bool NeedFouceCollect { get; set; }
    }

    /// <summary>
    /// Every field is nullable, so any criterion can be left unset.
    /// </summary>
    public class TransactionSearchEntity
    {
        public string TradeNo { get; set; }

        public TransactionType? Type { get; set; }

        public TransactionStatus? Status { get; set; }

        public DateTime? BeginTime { get; set; }

        public DateTime? EndTime { get; set; }
    }
}
