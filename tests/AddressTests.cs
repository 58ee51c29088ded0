/*
 * Checks the address helpers of the BTC, ETH and TRX services against NBitcoin and Nethereum and
 * against fixed values derived from the shared mnemonic. It also checks the factory's chain-name
 * lookup and the Base58 encoder. Where a Tron service must be built, NodeUrl is set only when
 * null, so a URL already set by the TronNode fixture is kept.
 */
using System;
using Nethereum.Web3.Accounts;
using NBitcoin;
using NBitcoin.DataEncoders;
using Xunit;

namespace TalreDor.Tests
{
    public class AddressTests
    {
        /// <summary>
        /// This is the phrase ganache seeds its accounts with, so index values here match
        /// EthereumNode.Account.
        /// </summary>
        const string M = EthereumNode.M;

        [Fact]
        public void FactoryPicksServiceByExactChainName()
        {
            Assert.IsType<BitcoinService>(BlockchainFactory.GetService("BTC"));
            Assert.IsType<EtherService>(BlockchainFactory.GetService("ETH", "http://127.0.0.1:1"));
            // The ??= assigns only when NodeUrl is null, so a real URL set by the TronNode fixture
            // in the same run is not replaced.
            TronService.NodeUrl ??= "http://127.0.0.1:1";
            Assert.IsType<TronService>(BlockchainFactory.GetService("TRX"));
            // The lookup is case-sensitive: "btc" throws like an unknown chain, and Assert.Throws
            // demands exactly Exception, not a subclass.
            Assert.Throws<Exception>(() => BlockchainFactory.GetService("btc"));
            Assert.Throws<Exception>(() => BlockchainFactory.GetService("DOGE"));
        }

        [Fact]
        public void BitcoinGenerateAddressGivesNewKeyAndItsAddress()
        {
            var a = BitcoinService.GenerateAddress();
            // Count -1 reads the whole array, and false makes the public key uncompressed, so the
            // expected hex key and legacy address are those of the uncompressed key.
            var key = new Key(Convert.FromHexString(a.privateKey), -1, false);
            Assert.Equal(key.PubKey.ToHex(), a.publicKey);
            Assert.Equal(key.PubKey.GetAddress(ScriptPubKeyType.Legacy, Network.Main).ToString(), a.address);
            // A second call must give a different private key, so each call draws a fresh key.
            Assert.NotEqual(a.privateKey, BitcoinService.GenerateAddress().privateKey);
        }

        [Fact]
        public void BitcoinGetAddressDerivesBip44Legacy()
        {
            // The tuple is compared as (private key in WIF, P2PKH address) for index 0.
            Assert.Equal(("L4p2b9VAf8k5aUahF1JCJUzZkgNEAqLfq8DDdQiyAprQAKSbu8hf", "1LqBGSKuX5yYUonjxT5qGfpUsXKYYWeabA"), BitcoinService.GetAddress(M, 0));
            Assert.NotEqual("1LqBGSKuX5yYUonjxT5qGfpUsXKYYWeabA", BitcoinService.GetAddress(M, 1).address);
            // Three words is not a valid mnemonic length, so derivation throws; ThrowsAny accepts
            // any exception type.
            Assert.ThrowsAny<Exception>(() => BitcoinService.GetAddress("abandon abandon abandon"));
        }

        [Fact]
        public void EtherAddresses()
        {
            Assert.Equal(("0x1ab42cc412b618bdea3a599e3c9bae199ebf030895b039e9db1e30dafb12b727", "0x9858EfFD232B4033E47d90003D41EC34EcaEda94"), EtherService.GetAddress(M, 0));
            var a = EtherService.GenerateAddress();
            // An Account rebuilt from the generated key must report the same address.
            Assert.Equal(new Account(a.privateKey).Address, a.address);
        }

        [Fact]
        public void TronAddresses()
        {
            var (key, address) = TronService.GetAddress(M, 0);
            Assert.Equal(("b5a4cea271ff424d7c31dc12a3e43e401df7a40d7412a15750f3f0b6b5449a28", "TUEZSdKsoDHQMeZwihtdoBiN46zxhGWYdH"), (key, address));
            var erc = TronService.GetERCAddress(key);
            // GetERCAddress gives the lowercase Ethereum-form address of the same key, so it
            // equals Account's checksummed address once lowered.
            Assert.Equal(new Account(key).Address.ToLower(), erc);
            // Converting that address back gives the derived T address, so the two conversions
            // agree.
            Assert.Equal(address, TronService.GetERCToTRCAddress(erc));

            TronService.NodeUrl ??= "http://127.0.0.1:1";
            var g = new TronService().GenerateAddress();
            Assert.Equal(TronService.GetERCToTRCAddress(TronService.GetERCAddress(g.privateKey)), g.address);
            Assert.StartsWith("T", g.address);
            // The hex field is the lowercase hex of the UTF-8 bytes of the Base58 text with a 0x
            // prefix, not the raw address bytes.
            Assert.Equal("0x" + Convert.ToHexString(System.Text.Encoding.UTF8.GetBytes(g.address)).ToLower(), g.hex);
        }

        [Fact]
        public void EncodeKeepsLeadingZeros()
        {
            // Empty input gives an empty string, and each leading zero byte becomes one '1',
            // matching NBitcoin's Base58 encoder.
            Assert.Equal("", TronService.Encode(new byte[0]));
            Assert.Equal("11", TronService.Encode(new byte[] { 0, 0 }));
            Assert.Equal("11Ldp", TronService.Encode(new byte[] { 0, 0, 1, 2, 3 }));
            Assert.Equal(Encoders.Base58.EncodeData(new byte[] { 0, 9, 255, 0 }), TronService.Encode(new byte[] { 0, 9, 255, 0 }));
        }
    }
}
