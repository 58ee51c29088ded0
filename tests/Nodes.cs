/*
 * Supports the tests: it finds the directory holding stubs, starts Node.js programs on free
 * loopback ports and waits until they accept TCP connections. EthereumNode runs a ganache chain
 * and a gas tracker program as an xUnit collection fixture. Its constructor points EtherService's
 * static node and tracker URLs at them and compiles the test token once through tests/compile.js
 * for DeployToken. Dispose kills both process trees.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace TalreDor.Tests
{
    /// <summary>Starts the Node.js programs under stubs/ on free 127.0.0.1 ports.</summary>
    public static class Nodes
    {
        public static readonly string Root = FindRoot();

        static string FindRoot()
        {
            var dir = AppContext.BaseDirectory;
            // Climbs from the test binary directory through its parents; with no stubs ancestor,
            // GetDirectoryName ends in null and Path.Combine throws.
            while (!Directory.Exists(Path.Combine(dir, "stubs")))
            {
                dir = Path.GetDirectoryName(dir);
            }
            return dir;
        }

        public static int FreePort()
        {
            // Port 0 lets the OS pick a free port, which is read and released so the child process
            // can bind it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>Runs node with the arguments and waits until the port takes connections.</summary>
        public static Process Start(int port, params string[] args)
        {
            var info = new ProcessStartInfo("node") { RedirectStandardOutput = true, RedirectStandardError = true };
            foreach (var arg in args)
            {
                info.ArgumentList.Add(arg);
            }
            var process = Process.Start(info);
            // The child's output and error are read asynchronously into empty handlers so its pipe
            // buffers keep draining and it never blocks on writing.
            process.OutputDataReceived += (s, e) => { };
            process.ErrorDataReceived += (s, e) => { };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            // Polls every 200 ms for up to 60 seconds.
            for (var deadline = DateTime.Now.AddSeconds(60); ; Thread.Sleep(200))
            {
                // Refused connections are swallowed only while the deadline has not passed and the
                // process is alive; otherwise the SocketException leaves Start.
                try
                {
                    using (new TcpClient("127.0.0.1", port)) return process;
                }
                catch (SocketException) when (DateTime.Now < deadline && !process.HasExited)
                {
                }
            }
        }

        public static void Stop(Process process)
        {
            // Kill(true) ends the whole process tree, and the wait makes sure it is gone before
            // the caller goes on, for example to delete its input file.
            process.Kill(true);
            process.WaitForExit();
        }
    }

    /// <summary>
    /// A ganache node with chain id 3, whose 20 accounts come from the mnemonic M, and the gas tracker
    /// stand-in in front of it; EtherService's node and tracker URLs point at them.
    /// </summary>
    public class EthereumNode : IDisposable
    {
        /// <summary>
        /// Tests rely on Account(i) giving the keys of ganache's i-th funded account derived from
        /// this phrase.
        /// </summary>
        public const string M = "abandon abandon abandon abandon abandon abandon abandon abandon abandon abandon abandon about";
        public readonly string Url;
        readonly Process ganache, tracker;
        readonly HttpClient http = new HttpClient();
        readonly string tokenCode;

        public EthereumNode()
        {
            var port = Nodes.FreePort();
            Url = "http://127.0.0.1:" + port;
            ganache = Nodes.Start(port, Path.Combine(Nodes.Root, "stubs/node_modules/ganache/dist/node/cli.js"),
                "--server.host", "127.0.0.1", "--server.port", port.ToString(), "--chain.chainId", "3",
                "--wallet.mnemonic", M, "--wallet.totalAccounts", "20");
            var trackerPort = Nodes.FreePort();
            tracker = Nodes.Start(trackerPort, Path.Combine(Nodes.Root, "stubs/gas-tracker.js"), trackerPort.ToString(), Url);
            // Both ETH and BSC defaults are static, so every EtherService in the run uses this
            // node unless given its own URL.
            EtherService.ETHNodeUrl = EtherService.BSCNodeUrl = Url;
            EtherService.GasTrackerUrl = "http://127.0.0.1:" + trackerPort + "/api?module=gastracker&action=gasoracle";

            var compile = Process.Start(new ProcessStartInfo("node", Path.Combine(Nodes.Root, "tests/compile.js")) { RedirectStandardOutput = true });
            // The compile script prints the bytecode without a 0x prefix; stdout is read to the
            // end before waiting so a full pipe cannot stall the child.
            tokenCode = "0x" + compile.StandardOutput.ReadToEnd();
            compile.WaitForExit();
        }

        public static (string key, string address) Account(int index) => EtherService.GetAddress(M, index);

        public JToken Rpc(string method, params object[] parameters)
        {
            // The @ is needed because params is a keyword, and the anonymous object serializes as
            // a JSON-RPC 2.0 request.
            var body = JsonConvert.SerializeObject(new { jsonrpc = "2.0", id = 1, method, @params = parameters });
            var reply = JObject.Parse(http.PostAsync(Url, new StringContent(body, Encoding.UTF8, "application/json")).Result.Content.ReadAsStringAsync().Result);
            // A node error becomes an Exception carrying the error JSON; otherwise the result
            // token is returned as given.
            if (reply["error"] != null) throw new Exception(reply["error"].ToString());
            return reply["result"];
        }

        /// <summary>Sends a transaction from one of the node's own accounts and gives its receipt.</summary>
        public JToken Send(int from, string to, string data)
        {
            // Ganache signs with its unlocked account; a null to deploys a contract, and the gas
            // limit is fixed.
            var hash = Rpc("eth_sendTransaction", new { from = Account(from).address, to, data, gas = "0x300000" });
            // The receipt is read right after sending, which relies on ganache mining each
            // transaction as it arrives.
            return Rpc("eth_getTransactionReceipt", hash);
        }

        /// <summary>Deploys tests/TestToken.sol from account 0, which then holds all of it.</summary>
        public string DeployToken() => (string)Send(0, null, tokenCode)["contractAddress"];

        public void Dispose()
        {
            Nodes.Stop(tracker);
            Nodes.Stop(ganache);
        }
    }

    /// <summary>
    /// Binds the "ethereum" name to one EthereumNode, created before the first test of the
    /// collection and disposed after the last one.
    /// </summary>
    [CollectionDefinition("ethereum")]
    public class EthereumCollection : ICollectionFixture<EthereumNode> { }
}
