/*
 * Talks to Ethereum-style JSON-RPC nodes through Nethereum. Each instance wraps one Web3 client
 * and a chain id, set by Instance, BSC or HECO. Transfers sign with a per-call Account bound to
 * ChainId that reuses that client. Gas price comes from the node or a gas oracle, and the gas
 * limit comes from an estimate unless one is given. ListenNewPool scans recent logs of one fixed
 * contract and pulls token addresses from them. Passed filters those tokens by Transfer activity,
 * and each survivor is then enriched with token details.
 */
using TalreDor.Models;
using Nethereum.BlockchainProcessing;
using Nethereum.BlockchainProcessing.ProgressRepositories;
using Nethereum.Contracts;
using Nethereum.Contracts.ContractHandlers;
using Nethereum.Hex.HexConvertors.Extensions;
using Nethereum.Hex.HexTypes;
using Nethereum.HdWallet;
using Nethereum.RPC.Eth.DTOs;
using Nethereum.Signer;
using Nethereum.Util;
using Nethereum.Web3;
using Nethereum.Web3.Accounts;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NBitcoin;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Numerics;
using System.Threading.Tasks;

namespace TalreDor
{
    /// <summary>
    /// The static fields are process-wide, so changing a URL or threshold affects every instance,
    /// while each instance keeps its own client.
    /// </summary>
    public class EtherService : IBlockchainService
    {
        /// <summary>
        /// USDT合约地址决定该链
        /// </summary>
        public static string ETH_USDT_TEST = "0x44fa1238b6146776fa1d7e8c281335042b6781b9";

        public static string ETH_USDT = "0xdac17f958d2ee523a2206206994597c13d831ec7";

        /// <summary>
        /// Default node for Instance when no url is passed.
        /// </summary>
        public static string ETHNodeUrl = "https://ropsten.infura.io/v3/YOUR_INFURA_PROJECT_ID";

        public static string BSCNodeUrl = "https://bsc-dataseed.binance.org";

        public static string HECONodeUrl = "https://http-mainnet-node.huobichain.com";

        /// <summary>
        /// Read by GetGasPriceGwei, which expects a JSON response containing result.FastGasPrice.
        /// </summary>
        public static string GasTrackerUrl = "https://api-cn.etherscan.com/api?module=gastracker&action=gasoracle&apikey=YOUR_ETHERSCAN_API_KEY";
        /// <summary>
        /// Bound into the signing Account so the transactions target this chain; it stays 0 unless
        /// one of the factory methods sets it.
        /// </summary>
        public int ChainId { get; set; }

        /// <summary>
        /// 指定扫描块numver个数
        /// </summary>
        public static int NUmber = 1500;
        /// <summary>
        /// 通证数
        /// </summary>
        public static int Tran = 30;
        /// <summary>
        /// 持有人数
        /// </summary>
        public static int Peo = 15;

        /// <summary>
        /// Must be set before any call, since every query and transfer goes through it; the factory
        /// methods set it.
        /// </summary>
        public Web3 Web3;

        /// <summary>
        /// 节点单利
        /// </summary>
        /// <param name="url"></param>
        /// <returns></returns>
        public static EtherService Instance(string url = null)
        {
            // Only null falls back to ETHNodeUrl; an empty string is passed through unchanged.
            url = url ?? ETHNodeUrl;
            // Nothing is cached: each call builds a new instance with a new Web3 client.
            return new EtherService
            {
                Web3 = new Web3(url),
                ChainId = 3
            };
        }

        public static EtherService BSC()
        {
            return new EtherService
            {
                Web3 = new Web3(BSCNodeUrl),
                ChainId = 56
            };
        }
        public static EtherService HECO()
        {
            return new EtherService
            {
                Web3 = new Web3(HECONodeUrl),
                ChainId = 128
            };
        }
        /// <summary>
        /// 获取最新插入的交易池
        /// </summary>
        /// <returns></returns>
        public async Task<List<TokenInfo>> ListenNewPool()
        {
            List<TokenInfo> tokens = new List<TokenInfo>();

            // Filled by the processor callback and read only after ExecuteAsync has completed.
            List<FilterLog> filterLogs = new List<FilterLog>();
            // No event type is given, so every log from this single contract is collected, subject
            // to the 12-confirmation setting.
            var  processor = Web3.Processing.Logs.CreateProcessorForContracts(
                contractAddresses: new[] { "0xcA143Ce32Fe78f1f7019d7d551a6402fC5350c73" },
                action: (log) => {
                   
                    filterLogs.Add(log);
                }, minimumBlockConfirmations:12);

            // A default token that is never cancelled, so the scan runs until it reaches
            // toBlockNumber.
            var cancellationToken = new System.Threading.CancellationToken();

            // Head block number; the window covers the last NUmber blocks, e.g. head 20,001,500
            // with NUmber 1500 starts at 20,000,000.
            var thisBlockNumber = (await Web3.Eth.Blocks.GetBlockNumber.SendRequestAsync()).Value;
            //开始监听的块
            BigInteger startBlockNumber = thisBlockNumber - NUmber;

            // Returns once the whole range is processed, so filterLogs is complete when this await
            // finishes.
            await processor.ExecuteAsync(
                toBlockNumber: thisBlockNumber,
                cancellationToken: cancellationToken,
                startAtBlockNumberIfNotProcessed: startBlockNumber);


            List<string> contracts = new List<string>();
            // Addresses in this list are dropped, so a pair containing one of them contributes
            // only its other token.
            List<string> black = new List<string> { "0xbb4cdb9cbd36b01bd1cbaebf2de08d9173bc095c", "0x55d398326f99059ff775485246999027b3197955", "0x2170ed0880ac9a755fd29b2688956bd959f933f8", "0x0e09fabb73bd3ade0a17ecc321fd13a19e81ce82" };
            foreach (var log in filterLogs)
            {
                // The two indexed topics are the pair's tokens, each a 32-byte word that holds a
                // 20-byte address; replacing the 24 leading zero characters after 0x leaves the plain
                // address. The new token may be either of them.
                foreach (var topic in new[] { log.Topics[1], log.Topics[2] })
                {
                    String address = topic.ToString().Replace("0x000000000000000000000000", "0x");
                    if (!black.Contains(address))
                    {
                        // Duplicates across logs are kept here and removed by Distinct before the
                        // Passed call.
                        contracts.Add(address);
                    }
                }
            }
            //交易数量达到下限 且 代币持有钱包数量达到下限
            contracts = await Passed(contracts.Distinct().ToList(), startBlockNumber, thisBlockNumber);
 

            // Each surviving token costs several sequential RPC calls: name, symbol, decimals, and
            // the two optional queries.
            foreach (var item in contracts)
            {
                var token = await GetTokenInfo(item);
                // Null when the contract lacks the function or the call fails, since GetCanSell
                // swallows errors.
                token.CanSell = await GetCanSell(item);
                // This is the raw integer from the contract, not scaled by decimals, and it is
                // null on failure.
                token.LiquidityFee = await Get_liquidityFee(item);
                tokens.Add(token);

            }
            return tokens;
        }


        /// <summary>
        /// Keeps contracts with at least Tran Transfer events and at least Peo distinct recipients
        /// between start and end. With the defaults 30 and 15, 40 transfers to 12 receivers fails,
        /// while 30 transfers to 15 receivers passes.
        /// </summary>
        public async Task<List<string>> Passed(List<string> contracts, BigInteger start, BigInteger end)
        {
            List<string> res = new List<string>();
            List<EventLog<TransferEvent>> transferEventLogs = new List<EventLog<TransferEvent>>();

            // One processor run collects Transfer logs for all candidates together, and the loop
            // below splits them per contract.
            await Web3.Processing.Logs.CreateProcessorForContracts<TransferEvent>(
                contractAddresses: contracts.ToArray(),
                action: (transferLog) =>
                {
                    transferEventLogs.Add(transferLog);
                }, minimumBlockConfirmations: 12).ExecuteAsync(toBlockNumber: end, startAtBlockNumberIfNotProcessed: start, cancellationToken: new System.Threading.CancellationToken());


            foreach (var item in contracts)
            {
                // The comparison is case-insensitive, so checksummed and lowercase forms of an
                // address match.
                var transfers= transferEventLogs.Where(c => c.Log.Address.ToLower() == item.ToLower());
 
                    //计算通证数量和持有地址数量
                    var holders = transfers.Select(c => c.Event.To).Distinct().Count();
                    // transfers is a lazy query, so both this Count and the holders count rescan
                    // the full log list.
                    if (transfers.Count() >= Tran && holders >= Peo)
                    {
                        res.Add(item);
                    }

            }
            return res;
        }
        /// <summary>
        /// 生成地址：私钥、地址
        /// </summary>
        /// <returns></returns>
        public static (string privateKey, string address) GenerateAddress()
        {
            // The address is derived from the random key and nothing is stored, so the returned
            // private key is the only way back to the funds.
            var ecKey = EthECKey.GenerateKey();
            var privateKey = ecKey.GetPrivateKeyAsBytes().ToHex();
            var addr = new Account(privateKey).Address;
            return (privateKey, addr);
        }
        public static (string privatekey, string address) GetAddress(string mnemonic, int index = 0)
        {
            // The x is replaced by the index, giving m/44'/60'/0'/0/index. The null seed password
            // leaves the keys determined by the mnemonic words alone.
            var wallet = new Wallet(mnemonic, null, "m/44'/60'/0'/0/x");

            var account = wallet.GetAccount(index);
            return (account.PrivateKey, account.Address);
        }

        /// <summary>
        /// 获取余额,此处普通代币纳入合约处理
        /// </summary>
        /// <param name="address">账户地址</param>
        /// <param name="contractAddress">合约地址,若指定则查询合约币，否则查询eth主网币余额</param>
        /// <returns></returns>
        public async Task<decimal> GetBalance(string address, string contractAddress = null)
        {
            try
            {
                // Decimals are read first: 18 for the native coin, otherwise from the contract, so
                // a failing decimals call fails the whole balance query.
                int decimals = await GetDecimals(contractAddress);
                if (string.IsNullOrEmpty(contractAddress))
                {
                    var balance = await Web3.Eth.GetBalance.SendRequestAsync(address);
                    // The wei balance is divided by 10^decimals, e.g. 1,500,000,000,000,000,000
                    // wei returns 1.5.
                    return Web3.Convert.FromWei(balance, decimals);
                }
                else
                {
                    var balanceOfFunction = new BalanceOfFunction() { Owner = address };

                    var balanceHandler = Web3.Eth.GetContractQueryHandler<BalanceOfFunction>();
                    // balanceOf returns the balance in the token's smallest units.
                    var tokenBalance = await balanceHandler.QueryAsync<BigInteger>(contractAddress, balanceOfFunction).ConfigureAwait(false);

                    // Scaled by the token's own decimals, e.g. 2,500,000 with 6 decimals returns
                    // 2.5.
                    return Web3.Convert.FromWei(tokenBalance, decimals);
                }
            }
            catch (Exception e)
            {
                // Rethrown as a plain Exception carrying only the message, so callers cannot catch
                // specific RPC exception types.
                throw new Exception(e.Message);
            }
        }

        public async Task<bool?> GetCanSell(string contractAddress = null)
        {
            // Null means unknown: either no address was given or the query threw; true or false
            // come only from a successful call.
            bool? res = null;
            if (!string.IsNullOrEmpty(contractAddress))
            {
                try
                {
                    var canSellHandler = Web3.Eth.GetContractQueryHandler<CanSellOfFunction>();
                    // Calls the read-only function described by CanSellOfFunction, with no
                    // arguments.
                    var canSell = await canSellHandler.QueryAsync<bool>(contractAddress);
                    res = canSell;
                }
                catch (Exception)
                {

                }
            }
            return res;
        }

        public async Task<decimal?> Get_liquidityFee(string contractAddress = null)
        {
            decimal? res = null;
            if (!string.IsNullOrEmpty(contractAddress))
            {
                try
                {
                    var liquidityFeeHandler = Web3.Eth.GetContractQueryHandler<LiquidityFeeOfFunction>();
                    // The BigInteger-to-decimal cast throws on values beyond decimal's range; the
                    // catch below swallows that and leaves null.
                    var liquidityFee = (decimal)await liquidityFeeHandler.QueryAsync<BigInteger>(contractAddress);
                    res = liquidityFee;
                }
                catch (Exception)
                {

                }
            }
            return res;
        }
        /// <summary>
        /// 获取合约货币名称
        /// </summary>
        /// <param name="contractAddress"></param>
        /// <returns></returns>
        public async Task<string> GetName(string contractAddress = null)
        {
            // The native coin has no contract, so it gets an empty name without a query.
            if (string.IsNullOrEmpty(contractAddress))
            {
                return "";
            }
            var nameHandler = Web3.Eth.GetContractQueryHandler<NameOfFunction>();
            var name = await nameHandler.QueryAsync<string>(contractAddress);
            return name;
        }
        /// <summary>
        /// 获取单位小数位
        /// </summary>
        /// <param name="contractAddress"></param>
        /// <returns></returns>
        public async Task<int> GetDecimals(string contractAddress = null)
        {
            if (string.IsNullOrEmpty(contractAddress))
            {
                // Native coin amounts use 18 decimal places.
                return 18;
            }
            var decimalsHandler = Web3.Eth.GetContractQueryHandler<DecimalsOfFunction>();
            var decimals = await decimalsHandler.QueryAsync<BigInteger>(contractAddress);

            // Narrowed to int because callers use it as the power of ten in FromWei and ToWei.
            return (int)decimals;
        }
        public async Task<string> GetSymbol(string contractAddress = null)
        {
            // Unlike GetName and GetDecimals, there is no empty-address check, so the address goes
            // straight into the query.
            var symbolHandler = Web3.Eth.GetContractQueryHandler<SymbolOfFunction>();
            var symbol = await symbolHandler.QueryAsync<string>(contractAddress);

            return symbol;
        }

        /// <summary>
        /// 转账
        /// </summary>
        /// <param name="fromPrivateKey">付款账户私钥</param>
        /// <param name="toAddress">收款账户</param>
        /// <param name="value"></param>
        /// <param name="contractAddress">若指定则查询合约币货单位</param>
        /// <returns></returns>
        public async Task<(int code, string msgOrHash)> Transfer(string fromPrivateKey, string toAddress, decimal value, string contractAddress = null)
        {

            decimal gasPrice;
            // The node's price in wei is converted to Gwei, e.g. 5,000,000,000 wei becomes 5, the
            // unit both transfer paths expect.
            var hex = await Web3.Eth.GasPrice.SendRequestAsync();
            gasPrice = Web3.Convert.FromWei(hex, UnitConversion.EthUnit.Gwei);

            // A node price is always passed on, so this overload never consults GetGasPriceGwei;
            // token transfers still estimate the gas limit.
            if (string.IsNullOrEmpty(contractAddress))
            {
                return await TransferETH(fromPrivateKey, toAddress, value,gasPrice);
            }
            else
            {
                return await TransferToken(contractAddress, fromPrivateKey, toAddress, value, gasPrice);
            }
        }
        /// <summary>
        /// 转账，可指定油费单价和油费
        /// </summary>
        /// <param name="fromPrivateKey">付款账户私钥</param>
        /// <param name="toAddress">收款账户</param>
        /// <param name="value"></param>
        /// <param name="contractAddress">合约地址</param>
        /// <param name="gasPrice">设定油费单价</param>
        /// <param name="gas">设定进行交易最低油费</param>
        /// <returns></returns>
        public async Task<(int code, string msgOrHash)> Transfer(string fromPrivateKey, string toAddress, decimal value, string contractAddress = null, decimal? gasPrice = null, decimal? gas = null)
        {
            // A null gasPrice makes the callee fetch the oracle price. gas matters only for
            // tokens, since ETH transfers use a fixed 21000 limit.
            if (string.IsNullOrEmpty(contractAddress))
            {
                return await TransferETH(fromPrivateKey, toAddress, value, gasPrice);
            }
            return await TransferToken(contractAddress, fromPrivateKey, toAddress, value, gasPrice, gas);
        }
        /// <summary>
        /// 根据交易详细数据预估油费
        /// </summary>
        /// <param name="fromPrivateKey">私钥</param>
        /// <param name="to">接受账户</param>
        /// <param name="amount">数量</param>
        /// <param name="contractAddress"></param>
        /// <returns></returns>
        public async Task<decimal> EstimateGasAsync(string fromPrivateKey, string to, decimal amount, string contractAddress = null)
        {
            // A separate Web3 carrying the sender's account shares this instance's client, so the
            // estimate is made from the sender's address.
            var account = new Account(fromPrivateKey);
            Web3 web = new Web3(account, Web3.Client);
            HexBigInteger hexBig = new HexBigInteger(0);
            if (string.IsNullOrEmpty(contractAddress))
            {
                // For native transfers the amount is in ether, and the node does the estimating.
                hexBig = (await web.Eth.GetEtherTransferService().EstimateGasAsync(to, amount)).ToHexBigInteger();
            }
            else
            {
                IContractTransactionHandler<TransferFunction> transferHandler = web.Eth.GetContractTransactionHandler<TransferFunction>();
                // The amount is first scaled to the token's smallest units, e.g. 1.5 with 18
                // decimals becomes 1,500,000,000,000,000,000.
                hexBig = await transferHandler.EstimateGasAsync(contractAddress, new TransferFunction()
                {
                    To = to,
                    TokenAmount = Web3.Convert.ToWei(amount, await GetDecimals(contractAddress)),
                });
            }
            // Returns gas units, not a price; TransferToken uses this value directly as the gas
            // limit.
            return (decimal)hexBig.Value;
        }
        /// <summary>
        /// 获取油费单价(Gwei)
        /// </summary>
        /// <returns></returns>
        public decimal GetGasPriceGwei()
        {
            // Each call creates its own HttpClient and blocks on .Result until the response
            // arrives.
            var client = new HttpClient();
            var jsonObj = JsonConvert.DeserializeObject<JObject>(client.GetStringAsync(GasTrackerUrl).Result);
            // Reads result.FastGasPrice as Gwei. A missing field or a non-JSON reply throws, and
            // the transfer methods turn that into code -1.
            return jsonObj["result"].Value<decimal>("FastGasPrice");
        }
        /// <summary>
        /// 转账ETH
        /// </summary>
        /// <param name="fromPrivateKey">付款账户私钥</param>
        /// <param name="toAddress">收款账户</param>
        /// <param name="value"></param>
        /// <returns></returns>
        private async Task<(int code, string msgOrHash)> TransferETH(string fromPrivateKey, string toAddress, decimal value,decimal? gasPriceGwei=null)
        {
            try
            {
                // Binding ChainId into the account makes the signature valid only on that chain.
                Account account = new Account(fromPrivateKey,ChainId);

                var web = new Web3(account, Web3.Client);



                var transferHandler = web.Eth.GetEtherTransferService();
                // Value is in ether and the price in Gwei, with the gas limit fixed at 21000
                // units.
                var transactionHash = await transferHandler.TransferEtherAsync(toAddress, value,gasPriceGwei??GetGasPriceGwei(), new BigInteger(21000));

                // Code 0 with the hash means the node accepted the transaction, not that it has
                // been mined.
                return (0, transactionHash);
            }
            catch (Exception e)
            {
                // Any failure, including signing, the gas lookup or RPC errors, comes back as code
                // -1 with the message instead of being thrown.
                return (-1, "发送失败：" + e.Message);
            }
        }
        /// <summary>
        /// 转账Token
        /// </summary>
        /// <param name="contractAddress">合约地址</param>
        /// <param name="fromPrivateKey">付款账户私钥</param>
        /// <param name="toAddress">收款账户</param>
        /// <param name="value"></param>
        /// <param name="gasPrice">设定油费单价</param>
        /// <param name="gas">设定进行交易最低油费</param>
        /// <returns></returns>
        private async Task<(int code, string msgOrHash)> TransferToken(string contractAddress, string fromPrivateKey, string toAddress, decimal value, decimal? gasPrice = null, decimal? gas = null)
        {
            try
            {
                Account account = new Account(fromPrivateKey,ChainId);

                var web = new Web3(account, Web3.Client);//包含了 id 签名

                var transferHandler = web.Eth.GetContractTransactionHandler<TransferFunction>();


                // Decimals are fetched from the contract on every transfer to scale value into
                // smallest units.
                var decimals = await GetDecimals(contractAddress);

                //计算油费
                var gasLimit = new BigInteger(0);
                if (gas != null)
                {
                    // A fractional gas value is truncated to a whole number of gas units.
                    gasLimit = new BigInteger(gas.Value);
                }
                else
                {
                    // Without a given gas, the estimate alone becomes the limit, with no margin
                    // added.
                    var gasnum = await EstimateGasAsync(fromPrivateKey, toAddress, value, contractAddress);
                    gasLimit = new BigInteger(gasnum);
                }

                //计算油费单价
                var gasPriceWei = new BigInteger(0);
                if (gasPrice != null)
                {
                    // The caller's Gwei price may be fractional, e.g. 5.5 becomes 5,500,000,000
                    // wei.
                    gasPriceWei = Web3.Convert.ToWei(gasPrice.Value, UnitConversion.EthUnit.Gwei);
                }
                else
                {
                    // The oracle value is truncated to whole Gwei before conversion, e.g. 5.7
                    // becomes 5 Gwei, which is 5,000,000,000 wei.
                    gasPriceWei = Web3.Convert.ToWei(new BigInteger(GetGasPriceGwei()), UnitConversion.EthUnit.Gwei);
                }

                var transfer = new TransferFunction()
                {
                    To = toAddress,
                    TokenAmount = Web3.Convert.ToWei(value, decimals),
                    GasPrice = gasPriceWei,
                    Gas = gasLimit,
                };

                //发起交易请求
                var transactionHash = await transferHandler.SendRequestAsync(contractAddress, transfer);


                return (0, transactionHash);
            }
            catch (Exception e)
            {
                return (-1, "发送失败：" + e.Message);
            }
        }
        /// <summary>
        /// 获取指定代币合约对应的货币属性
        /// </summary>
        /// <param name="contractAddress"></param>
        /// <returns></returns>

        public async Task<TokenInfo> GetTokenInfo(string contractAddress)
        {
            // Starts with only the address, so a failed lookup still returns a token whose Name,
            // Symbol and Decimals are unset.
            var token = new TokenInfo() { Address = contractAddress };
            try
            {
                var name = await GetName(contractAddress);
                var symbol = await GetSymbol(contractAddress);

                var decimals = await GetDecimals(contractAddress);

                // Built only after all three queries succeed; any failure keeps the address-only
                // token and discards the values already fetched.
                token = new TokenInfo() { Address = contractAddress, Name = name, Symbol = symbol, Decimals = decimals };
            }
            catch (Exception)
            {
            }
            return token;
        }
    }
}
