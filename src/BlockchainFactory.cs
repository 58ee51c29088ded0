using System;

namespace TalreDor
{
    public abstract class BlockchainFactory
    {
        /// <summary>
        /// 获取对应链的服务对象
        /// </summary>
        /// <param name="chainType">链名</param>
        /// <param name="url">节点地址</param>
        /// <returns></returns>
        public static IBlockchainService GetService(string chainType,string url=null)
        {
            // Matching is exact and case-sensitive, so "btc" falls through to the default case and
            // throws.
            switch (chainType)
            {
                case "BTC": return new BitcoinService();
                // Without a url, ETH uses the default node address set in Instance.
                case "ETH": return EtherService.Instance(url);
                case "TRX": return new TronService();
                default:
                    throw new Exception("错误");
            }
        }
    }
}
