/*
 * Runs EtherService against the shared ganache node: coin and token balances, token metadata and
 * flags, and transfers with default and explicit gas settings. Each test deploys its own token
 * from account 0, so token balances start fresh while coin balances of the node's accounts carry
 * over between tests in the collection. Some tests point the static default URLs at an unreachable
 * port to show that an instance uses the URL it was built with, then restore them.
 */
using System.Numerics;
using System.Threading.Tasks;
using Nethereum.Util;
using Xunit;

namespace TalreDor.Tests
{
    /// <summary>
    /// Classes in the "ethereum" collection share one EthereumNode, and xUnit runs them one after
    /// another, not in parallel.
    /// </summary>
    [Collection("ethereum")]
    public class EtherTests
    {
        readonly EthereumNode node;
        public EtherTests(EthereumNode node) => this.node = node;

        [Fact]
        public async Task GetBalanceReadsCoinAndTokenAtTheirDecimals()
        {
            var token = node.DeployToken();
            var eth = EtherService.Instance();
            // Account 0 holds the whole supply after deployment, so sending 25 leaves it 999975
            // and gives account 3 25, read at the token's 6 decimals.
            await eth.Transfer(EthereumNode.Account(0).key, EthereumNode.Account(3).address, 25m, token);

            // The factory hands its url on: the default node address is not used.
            EtherService.ETHNodeUrl = "http://127.0.0.1:1";
            var service = BlockchainFactory.GetService("ETH", node.Url);
            // The default is restored so that later tests, and instances made by Instance() with
            // no URL, reach the node again.
            EtherService.ETHNodeUrl = node.Url;
            // No test shown sends to or from account 19, so it keeps ganache's starting balance of
            // 1000 ETH.
            Assert.Equal(1000m, await service.GetBalance(EthereumNode.Account(19).address));
            Assert.Equal(999975m, await service.GetBalance(EthereumNode.Account(0).address, token));
            Assert.Equal(25m, await service.GetBalance(EthereumNode.Account(3).address, token));
        }

        [Fact]
        public async Task TokenInfoAndFlags()
        {
            var token = node.DeployToken();
            var eth = EtherService.BSC();
            var info = await eth.GetTokenInfo(token);
            Assert.Equal(("Talre Test", "TLT", 6, token), (info.Name, info.Symbol, info.Decimals, info.Address));
            Assert.True(await eth.GetCanSell(token));
            Assert.Equal(4m, await eth.Get_liquidityFee(token));

            // A fresh random address has no code, so the info has null name and symbol and zero
            // decimals, while Address echoes the input.
            var empty = EtherService.GenerateAddress().address;
            info = await eth.GetTokenInfo(empty);
            Assert.Equal((null, null, 0, empty), (info.Name, info.Symbol, info.Decimals, info.Address));
            // A contract without the two functions reverts their calls.
            node.Rpc("evm_setAccountCode", empty, "0x60006000fd");
            Assert.Null(await eth.GetCanSell(empty));
            Assert.Null(await eth.Get_liquidityFee(empty));
            Assert.Null(await eth.GetCanSell());
            Assert.Null(await eth.Get_liquidityFee());
        }

        [Fact]
        public async Task TransferMovesCoinAndTokenOrReportsRefusal()
        {
            var token = node.DeployToken();
            IBlockchainService service = EtherService.Instance();
            var to = EtherService.GenerateAddress().address;

            var coin = await service.Transfer(EthereumNode.Account(1).key, to, 1.5m);
            Assert.Equal(0, coin.code);
            // A code of 0 means msgOrHash holds the transaction hash; the node reports its to
            // address in lower case.
            Assert.Equal(to.ToLower(), (string)node.Rpc("eth_getTransactionByHash", coin.msgOrHash)["to"]);
            var sent = await service.Transfer(EthereumNode.Account(0).key, to, 7.25m, token);
            Assert.Equal(0, sent.code);
            Assert.Equal(1.5m, await service.GetBalance(to));
            Assert.Equal(7.25m, await service.GetBalance(to, token));

            // The account does not hold 5000 ETH, so Transfer reports the node's refusal as code
            // -1 with the node's message instead of throwing.
            var refused = await service.Transfer(EthereumNode.Account(2).key, to, 5000m);
            Assert.Equal(-1, refused.code);
            Assert.Contains("insufficient funds", refused.msgOrHash);

            // An instance sends and estimates on its own node, not on the default ones.
            EtherService.ETHNodeUrl = EtherService.BSCNodeUrl = "http://127.0.0.1:1";
            // The finally restores both defaults even when an assertion fails, so later tests do
            // not hit port 1.
            try
            {
                IBlockchainService own = EtherService.Instance(node.Url);
                Assert.Equal(0, (await own.Transfer(EthereumNode.Account(1).key, to, 1m)).code);
                Assert.Equal(0, (await own.Transfer(EthereumNode.Account(0).key, to, 1m, token)).code);
            }
            finally
            {
                EtherService.ETHNodeUrl = EtherService.BSCNodeUrl = node.Url;
            }
            // The 7.25 sent earlier plus 1 from the own-node instance gives 8.25, which proves
            // that the own-node token transfer landed.
            Assert.Equal(8.25m, await service.GetBalance(to, token));
        }

        [Fact]
        public async Task TransferWithGasSettingsAndTrackerPrice()
        {
            var token = node.DeployToken();
            var eth = EtherService.Instance();
            var from = EthereumNode.Account(0);
            var to = EtherService.GenerateAddress().address;
            var nodePrice = (BigInteger)await eth.Web3.Eth.GasPrice.SendRequestAsync();

            // GetGasPriceGwei must equal the node's wei price converted to gwei.
            Assert.Equal(UnitConversion.Convert.FromWei(nodePrice, UnitConversion.EthUnit.Gwei), eth.GetGasPriceGwei());
            var estimateCoin = await eth.EstimateGasAsync(from.key, to, 1m);
            // A coin transfer to an address without code costs exactly 21000 gas; the token
            // estimate is only checked to fall within a range.
            Assert.Equal(21000m, estimateCoin);
            var estimateToken = await eth.EstimateGasAsync(from.key, to, 1m, token);
            Assert.InRange(estimateToken, 30000m, 90000m);
            // The estimate is for the amount really sent: here a token with 2 decimals (storage slot 2
            // packs decimals and swapAndLiquifyEnabled) and a holder with little coin.
            var cents = node.DeployToken();
            node.Rpc("evm_setAccountStorageAt", cents, "0x" + "2".PadLeft(64, '0'), "0x" + "0102".PadLeft(64, '0'));
            var holder = EtherService.GenerateAddress();
            // The holder gets only 0.01 ETH of coin, so its token send succeeds only if the gas
            // estimate is made for the 2-decimal amount it really sends.
            await eth.Transfer(from.key, holder.address, 0.01m, null, null, null);
            await eth.Transfer(from.key, holder.address, 5m, cents, null, null);
            Assert.Equal(0, (await eth.Transfer(holder.privateKey, to, 5m, cents, null, null)).code);
            Assert.Equal(5m, await eth.GetBalance(to, cents));

            var sent = await eth.Transfer(from.key, to, 3m, token, 3m, estimateToken);
            Assert.Equal(0, sent.code);
            // The gas price is asserted as 0xb2d05e00 wei, which is 3,000,000,000 or 3 gwei, the
            // same number as the 3m passed after the token.
            Assert.Equal("0xb2d05e00", (string)node.Rpc("eth_getTransactionByHash", sent.msgOrHash)["gasPrice"]);
            Assert.Equal(3m, await eth.GetBalance(to, token));

            var coin = await eth.Transfer(from.key, to, 0.5m, null, null, null);
            Assert.Equal(0, coin.code);
            // With the last two arguments null, the coin transfer carries the node's own gas
            // price.
            Assert.Equal(nodePrice, node.Rpc("eth_getTransactionByHash", coin.msgOrHash)["gasPrice"].ToObject<Nethereum.Hex.HexTypes.HexBigInteger>().Value);
            Assert.Equal(0.5m, await eth.GetBalance(to));
        }
    }
}
