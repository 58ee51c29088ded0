/*
 * Creates Bitcoin keys and legacy main-network addresses in two ways: a fresh random key pair, or
 * a key derived from an English mnemonic at path m/44'/0'/0'/0/index. Both address methods are
 * static and need no instance. The interface members are reached through an instance made by the
 * factory.
 */
using TalreDor.Models;
using Nethereum.Hex.HexConvertors.Extensions;
using Nethereum.Signer;
using NBitcoin;
using System;
using System.Threading.Tasks;

namespace TalreDor
{
    public class BitcoinService : IBlockchainService
    {
     

        /// <summary>
        /// 生成地址：私钥、公钥、地址
        /// </summary>
        /// <returns></returns>
        public static (string privateKey, string publicKey, string address) GenerateAddress()
        {
            // The key pair comes from the Ethereum signer; the address is the Bitcoin legacy address
            // of its public key, on Network.Main like GetAddress.
            var ecKey = EthECKey.GenerateKey();
            // The public-key bytes from the signer are hex-encoded here, and the same bytes build
            // the NBitcoin PubKey below, so the returned hex and address describe one key.
            var publicKey = ecKey.GetPubKey().ToHex();
            var privateKey = ecKey.GetPrivateKeyAsBytes().ToHex();
            var addr = new PubKey(ecKey.GetPubKey()).GetAddress(ScriptPubKeyType.Legacy, Network.Main).ToString();
            return (privateKey, publicKey, addr);
        }

        public static (string privatekey, string address) GetAddress(string mnemonic, int index = 0)
        {
            var mnem = new Mnemonic(mnemonic, Wordlist.English);
            var master = mnem.DeriveExtKey();
            // The index fills only the last, non-hardened level, e.g. index 2 gives
            // m/44'/0'/0'/0/2. The same mnemonic therefore yields different keys than the
            // coin-type-60 path used for Ethereum.
            var walletPurpose = new NBitcoin.KeyPath("m/44'/0'/0'/0/" + index);
            var derived = master.Derive(walletPurpose);
            var address = derived.PrivateKey.PubKey.GetAddress(ScriptPubKeyType.Legacy, Network.Main);
            // The private key is returned in Base58 wallet-import form for the main network, not
            // as raw hex like GenerateAddress.
            return (derived.PrivateKey.GetBitcoinSecret(Network.Main).ToString(), address.ToString());
        }

        public async Task<decimal> GetBalance(string address, string contractAddress = null)
        {
            try
            {
                await Task.CompletedTask;
                return 0;
            }
            catch (Exception e)
            {
                // Only the message survives, so the original exception type and stack trace are
                // lost.
                throw new Exception(e.Message);
            }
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
