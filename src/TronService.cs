/*
 * Derives TRON accounts from BIP-39 mnemonics and queries a TRON node over HTTP. Keys come from
 * Nethereum HD wallets. The hex address of each account becomes a Base58Check address: a prefix
 * byte is added, a 4-byte double-SHA-256 checksum is appended, and the result goes through the
 * Base58 encoder built on Divmod58. Each static HTTP helper builds its URL from the shared
 * NodeUrl, so NodeUrl must be set before they are called. The interface's balance, token and
 * transfer members throw NotSupportedException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using Nethereum.HdWallet;
using Nethereum.Hex.HexConvertors.Extensions;
using Nethereum.Web3.Accounts;
using Newtonsoft.Json;
using Li.Common.Helper;
using TalreDor.Models;
using System.Threading.Tasks;
using Nethereum.Web3;
using Nethereum.Contracts;
using Newtonsoft.Json.Linq;

namespace TalreDor
{
    /// <summary>
    /// 波场服务
    /// </summary>
    public class TronService : IBlockchainService
    {
        /// <summary>
        /// Shared by all instances and static calls. The Web3 field initializer reads it once per
        /// instance, so assigning it later does not affect instances that already exist.
        /// </summary>
        public static string NodeUrl;

        /// <summary>
        /// The Base58 digit table: a remainder r from division by 58 maps to Alphabet[r], and
        /// Alphabet[0] stands for each leading zero byte.
        /// </summary>
        public static readonly char[] Alphabet = "123456789ABCDEFGHJKLMNPQRSTUVWXYZabcdefghijkmnopqrstuvwxyz".ToCharArray();

        public Web3 Web3 = new Web3(NodeUrl);

        /// <summary>
        /// 生成地址
        /// </summary>
        /// <returns></returns>
        public (string privateKey, string hex, string address) GenerateAddress()
        {
            //生成随机整数助记词 比如 bless cream obvious proud often raccoon school cloud segment opinion silent deputy
            string mnemonic = new NBitcoin.Mnemonic(NBitcoin.Wordlist.English, NBitcoin.WordCount.Twelve).ToString();
            //调用钱包
            //m/44'/195'/0'/0/x 中，195是TRC20的币种注册码。60 ERC20， 195 TRC20
            var wallet = new Wallet(mnemonic, "助记词密码", "m/44'/60'/0'/0/x");
            //获取钱包的第一个账户 同时这个账户还有公钥，私钥，和地址 肯定也有发送eth，调用智能合约操作的能力了
            string privateKey = wallet.GetAccount(0).PrivateKey.RemoveHexPrefix();
            // The key comes from account 0 on path m/44'/60'/0'/0/x with a fixed passphrase. The
            // mnemonic is not returned.
            string address = GetBase58CheckAddress(wallet.GetAccount(0).Address);
            return (privateKey, address.ToHexUTF8(), address);
        }

        public static string GetERCAddress(string privateKey)
        {
            var account = new Account(privateKey.EnsureHexPrefix());
            // Returns the hex address in lower case; the key may be given with or without the 0x
            // prefix.
            return account.Address.ToLower();
        }

        public static (string privateKey, string address) GetAddress(string mnemonic, int index = 0)
        {
            // Uses coin type 195 with no passphrase. The index picks x, so index 2 derives
            // m/44'/195'/0'/0/2.
            var wallet = new Wallet(mnemonic, null, "m/44'/195'/0'/0/x");
            var account = wallet.GetAccount(index);
            string privateKey = account.PrivateKey.RemoveHexPrefix();
            string address = GetBase58CheckAddress(account.Address);

            return (privateKey, address);
        }

        /// <summary>
        /// 获取Trc20格式地址
        /// </summary>
        /// <param name="address"></param>
        /// <returns></returns>
        public static string GetERCToTRCAddress(string address)
        {
            return GetBase58CheckAddress(address);
        }

        public static long GetBlockNumber()
        {
            var resp = JsonConvert.DeserializeObject<dynamic>(HttpHelper.Get(NodeUrl + "/wallet/getnowblock"));
            // Reads block_header.raw_data.number from the node's JSON; the dynamic value converts
            // to long on return.
            return resp.block_header.raw_data.number;
        }

        public static JObject GetBlockByNum(long blockNumber)
        {
            return HttpHelper.PostByJson<JObject>(NodeUrl + "/wallet/getblockbynum", new
            {
                num = blockNumber
            });
        }

        public static List<JToken> GetBlockEvents(long blockNumber, string contracts = null)
        {
            // When contracts is set, this queries that contract's events for the block; otherwise
            // the block-wide event list replaces this URL.
            var url = NodeUrl + string.Format("/v1/contracts/{0}/events?block_number={1}&limit=200", contracts, blockNumber);
            if (string.IsNullOrEmpty(contracts))
            {
                url = NodeUrl + string.Format("/v1/blocks/{0}/events?limit=200", blockNumber);
            }

            var result = JsonConvert.DeserializeObject<JObject>(HttpHelper.Get(url));
            var data = result["data"].ToList();

            // Pages hold at most 200 items. While the last page came back full, the
            // meta.links.next URL is fetched and appended; for example, 450 events arrive as pages
            // of 200, 200 and 50.
            while (result.Value<JToken>("data").Count() >= 200)
            {
                result = JsonConvert.DeserializeObject<JObject>(HttpHelper.Get(result["meta"]["links"]["next"].Value<string>()));
                data.AddRange(result["data"].ToList());
            }

            return data;
        }

        /// <summary>
        /// 获取交易 
        /// </summary>
        /// <param name="txId"></param>
        /// <returns></returns>
        public static JObject GetTransactionById(string txId)
        {
            return HttpHelper.PostByJson<JObject>(NodeUrl + "/wallet/gettransactioninfobyid", new
            {
                value = txId
            });
        }

        private static string GetBase58CheckAddress(string ethAddress)
        {
            // Puts byte 0x41 in front of the 20 address bytes, giving 21 bytes. The first 4 bytes
            // of SHA-256 applied twice are appended, giving 25 bytes to encode.
            var buffer = ("0x41" + ethAddress.RemoveHexPrefix()).HexToByteArray();
            var checksum = SHA256(SHA256(buffer)).Take(4).ToArray();
            return Encode(buffer.Concat(checksum).ToArray());
        }

        private static byte Divmod58(byte[] number, int startAt)
        {
            // Long division, in place, of a big-endian base-256 number by 58. For example, [1, 0]
            // (which is 256) becomes [0, 4] and the method returns 24, since 256 = 4·58 + 24.
            var remainder = 0;
            for (var i = startAt; i < number.Length; i++)
            {
                var dividend = remainder * 256 + number[i];
                number[i] = (byte)(dividend / 58);
                remainder = dividend % 58;
            }
            return (byte)remainder;
        }

        private static byte Divmod256(byte[] number58, int startAt)
        {
            // The same long division in the other direction: the bytes are treated as base-58
            // digits, divided by 256 in place, and the remainder is returned.
            var remainder = 0;
            for (var i = startAt; i < number58.Length; i++)
            {
                var dividend = remainder * 58 + number58[i];
                number58[i] = (byte)(dividend / 256);
                remainder = dividend % 256;
            }
            return (byte)remainder;
        }

        private static byte[] CopyOfRange(byte[] source, int from, int to)
        {
            var range = new byte[to - from];
            Array.Copy(source, from, range, 0, range.Length);
            return range;
        }

        public static string Encode(byte[] input)
        {
            if (input.Length == 0)
            {
                return "";
            }
            // Works on a copy because Divmod58 overwrites the bytes it divides.
            input = CopyOfRange(input, 0, input.Length);
            var zeroCount = 0;
            while (zeroCount < input.Length && input[zeroCount] == 0)
            {
                zeroCount++;
            }
            // Base58 needs about 1.37 characters per byte, so twice the input length is enough
            // room. Digits are written from the end backwards.
            var digits = new byte[input.Length * 2];
            var digitStart = digits.Length;
            var j = zeroCount;
            while (j < input.Length)
            {
                var remainder = Divmod58(input, j);
                // Once the leading byte of the remaining number reaches zero, division starts one
                // byte later, so the loop ends when every byte is zero.
                if (input[j] == 0)
                {
                    j++;
                }
                digits[--digitStart] = (byte)Alphabet[remainder];
            }

            // Skips any leading '1' characters left by the division loop, and one '1' is then
            // added per leading zero input byte. For example, [0, 1] encodes as "12".
            while (digitStart < digits.Length)
            {
                if (digits[digitStart] != (byte)Alphabet[0])
                {
                    break;
                }
                digitStart++;
            }

            while (--zeroCount >= 0)
            {
                digits[--digitStart] = (byte)Alphabet[0];
            }
            var encoded = CopyOfRange(digits, digitStart, digits.Length);
            return Encoding.ASCII.GetString(encoded);
        }

        public static byte[] SHA256(byte[] data)
        {
            using (var sha256Managed = new SHA256Managed())
            {
                return sha256Managed.ComputeHash(data);
            }
        }

        public Task<decimal> GetBalance(string address, string contractAddress = null)
        {
            throw new NotSupportedException();
        }

        public Task<TokenInfo> GetTokenInfo(string contractAddress)
        {
            throw new NotSupportedException();
        }

        public Task<(int code, string msgOrHash)> Transfer(string fromPrivateKey, string toAddress, decimal value, string contractAddress = null)
        {
            throw new NotSupportedException();
        }
    }
}
