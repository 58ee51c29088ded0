// Stand-in for Nethereum.HdWallet (not served here): the BIP39/BIP32 wallet members that TalreDor
// calls, built on NBitcoin's Mnemonic and KeyPath and Nethereum's Account.
using NBitcoin;
using Nethereum.Web3.Accounts;

namespace Nethereum.HdWallet
{
    public class Wallet
    {
        private readonly ExtKey _master;
        private readonly string _path;

        /// <param name="path">A BIP44 path in which "x" stands for the account index.</param>
        public Wallet(string words, string seedPassword, string path)
        {
            _master = new Mnemonic(words, Wordlist.English).DeriveExtKey(seedPassword);
            _path = path;
        }

        public Account GetAccount(int index)
        {
            var key = _master.Derive(new NBitcoin.KeyPath(_path.Replace("x", index.ToString())));
            return new Account(key.PrivateKey.ToBytes());
        }
    }
}
