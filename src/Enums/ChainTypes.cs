/*
 * Lists the supported chains with fixed numeric values: BTC is 0, ETH 1 and TRX 2.
 */
namespace TalreDor.Enums
{
    /// <summary>
    /// 链类型
    /// </summary>
    public enum ChainTypes
    {
        BTC = 0,
        ETH = 1,
        TRX = 2
    }
}
