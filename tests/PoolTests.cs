using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace TalreDor.Tests
{
    [Collection("ethereum")]
    public class PoolTests
    {
        const string Factory = "0xcA143Ce32Fe78f1f7019d7d551a6402fC5350c73";
        const string PairCreated = "0d3648bd0f6ba80134a33ba9275ac585d9d315f0ad8355cddefde31afa28d0e9";
        readonly EthereumNode node;
        public PoolTests(EthereumNode node) => this.node = node;

        static string Word(string address) => address.Substring(2).PadLeft(64, '0');

        void TransferToken(string token, int from, int to, int amount) =>
            node.Send(from, token, "0xa9059cbb" + Word(EthereumNode.Account(to).address) + amount.ToString("x64"));

        [Fact]
        public async Task ListenNewPoolKeepsActiveTokens()
        {
            // The factory's code emits, for each call, a log whose two indexed tokens are the two
            // 32-byte words it is called with: CALLDATALOAD 32 and 0, PUSH32 topic0, LOG3 with no data.
            node.Rpc("evm_setAccountCode", Factory, "0x6020356000357f" + PairCreated + "60006000a300");
            node.Rpc("evm_mine", new { blocks = EtherService.NUmber });
            var active = node.DeployToken();
            var quiet = node.DeployToken();
            // The new token may be either of the pair's two tokens.
            var wbnb = "0xbb4cdb9cbd36b01bd1cbaebf2de08d9173bc095c";
            node.Send(0, Factory, "0x" + Word(wbnb) + Word(active));
            node.Send(0, Factory, "0x" + Word(quiet) + Word(wbnb));
            for (var i = 1; i <= 15; i++)
            {
                TransferToken(active, 0, i, 10);
                TransferToken(active, i, 0, 5);
            }
            TransferToken(quiet, 0, 1, 10);
            TransferToken(quiet, 1, 2, 5);

            // The processors wait for 12 confirmations past the head, so blocks keep coming.
            using var stop = new CancellationTokenSource();
            var miner = Task.Run(async () =>
            {
                for (var i = 0; i < 600 && !stop.IsCancellationRequested; i++)
                {
                    node.Rpc("evm_mine");
                    await Task.Delay(100);
                }
            });
            var eth = EtherService.Instance();
            var tokens = await eth.ListenNewPool();
            stop.Cancel();
            await miner;

            var found = Assert.Single(tokens);
            Assert.Equal((active, "Talre Test", "TLT", 6, true, 4m), (found.Address, found.Name, found.Symbol, found.Decimals, found.CanSell, found.LiquidityFee));
            Assert.Empty(await eth.Passed(new List<string>(), 0, 1));
        }
    }
}
