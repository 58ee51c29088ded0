// Prints the index-0 address of a mnemonic on BTC, ETH and TRX, and with an Ethereum node URL the
// ETH address's balance.
// Usage: dotnet run --project example -- "<mnemonic>" [eth-node-url]
using System;
using TalreDor;

try
{
    var mnemonic = args.Length > 0 ? args[0] : "";
    Console.WriteLine("BTC " + BitcoinService.GetAddress(mnemonic).address);
    var eth = EtherService.GetAddress(mnemonic).address;
    Console.WriteLine("ETH " + eth);
    Console.WriteLine("TRX " + TronService.GetAddress(mnemonic).address);
    if (args.Length > 1)
    {
        Console.WriteLine("ETH balance " + await BlockchainFactory.GetService("ETH", args[1]).GetBalance(eth));
    }
}
catch (Exception e)
{
    Console.Error.WriteLine("Error: " + e.Message);
    return 1;
}
return 0;
