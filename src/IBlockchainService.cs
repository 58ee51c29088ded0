using TalreDor.Models;
using System.Threading.Tasks;

namespace TalreDor
{
    /// <summary>
    /// 区块链服务接口
    /// </summary>
    public interface IBlockchainService
    {
        /// <summary>
        /// 获取余额
        /// </summary>
        /// <param name="address"></param>
        /// <param name="contractAddress"></param>
        /// <returns></returns>
        Task<decimal> GetBalance(string address, string contractAddress = null);

        /// <summary>
        /// 获取合约信息
        /// </summary>
        /// <param name="contractAddress"></param>
        /// <returns></returns>
        Task<TokenInfo> GetTokenInfo(string contractAddress);

        /// <summary>
        /// 转账
        /// </summary>
        /// <param name="fromPrivateKey"></param>
        /// <param name="toAddress"></param>
        /// <param name="value"></param>
        /// <param name="contractAddress"></param>
        /// <returns></returns>
        Task<(int code, string msgOrHash)> Transfer(string fromPrivateKey, string toAddress, decimal value, string contractAddress = null);
    }
}
