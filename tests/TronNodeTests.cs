/*
 * Serves a small fixed Tron chain from a JSON file through a Node.js program and checks
 * TronService's block, event and transaction reads against it. The fixture writes the chain to a
 * temp file, starts stubs/tron-node.js with its port and that file, and sets the static
 * TronService.NodeUrl. Dispose stops the process and then deletes the file.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Xunit;

namespace TalreDor.Tests
{
    /// <summary>
    /// The Tron node stand-in on a chain of blocks 100 to 102; block 101 holds 250 events, 100 of
    /// them from contract B, and transaction "tx101".
    /// </summary>
    public class TronNode : IDisposable
    {
        public const string A = "TXYZopYRdj2D9XRtbG411XZZ3kM5VkAeBf", B = "TR7NHqjeKQxGTCi8q8ZY4pL8otSzgjLj6t";
        readonly Process process;
        readonly string file = Path.GetTempFileName();

        public TronNode()
        {
            var chain = new
            {
                blocks = Enumerable.Range(100, 3).Select(n => new { number = n, blockID = "id" + n, transactions = new[] { new { txID = "tx" + n } } }),
                events = Enumerable.Range(0, 250).Select(i => new { block_number = 101, contract_address = i % 5 < 2 ? B : A, transaction_id = "tx101", event_name = "Transfer", result = new { value = i } })
                    .Append(new { block_number = 102, contract_address = B, transaction_id = "tx102", event_name = "Transfer", result = new { value = 0 } }),
            };
            File.WriteAllText(file, JsonConvert.SerializeObject(chain));
            var port = Nodes.FreePort();
            process = Nodes.Start(port, Path.Combine(Nodes.Root, "stubs/tron-node.js"), port.ToString(), file);
            // The URL is static; AddressTests assign only when it is null, so they keep this
            // value.
            TronService.NodeUrl = "http://127.0.0.1:" + port;
        }

        public void Dispose()
        {
            Nodes.Stop(process);
            File.Delete(file);
        }
    }

    public class TronNodeTests : IClassFixture<TronNode>
    {
        /// <summary>
        /// The fixture is taken only so that xUnit starts the node before the tests run.
        /// </summary>
        public TronNodeTests(TronNode node) { }

        [Fact]
        public void ReadsHeadAndBlocksByNumber()
        {
            // The head is the highest block, 102.
            Assert.Equal(102, TronService.GetBlockNumber());
            Assert.Equal("id102", (string)TronService.GetBlockByNum(102)["blockID"]);
            Assert.Equal("id100", (string)TronService.GetBlockByNum(100)["blockID"]);
        }

        [Fact]
        public void BlockEventsFollowPagesAndFilterByContract()
        {
            var all = TronService.GetBlockEvents(101);
            // All 250 events must come back in order, values 0 to 249, so every page is followed.
            Assert.Equal(Enumerable.Range(0, 250), all.Select(e => (int)e["result"]["value"]));
            var ofB = TronService.GetBlockEvents(101, TronNode.B);
            Assert.Equal(100, ofB.Count);
            Assert.All(ofB, e => Assert.Equal((TronNode.B, 101), ((string)e["contract_address"], (int)e["block_number"])));
        }

        [Fact]
        public void TransactionInfoById()
        {
            var info = TronService.GetTransactionById("tx101");
            // The log of tx101 holds all 250 events of block 101.
            Assert.Equal(("tx101", 101, 250), ((string)info["id"], (int)info["blockNumber"], info["log"].Count()));
            // An unknown id gives an empty object rather than an error.
            Assert.Empty(TronService.GetTransactionById("unknown"));
        }
    }
}
