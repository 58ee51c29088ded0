// Compiles TestToken.sol with solc at evmVersion paris (ganache runs no later EVM) and prints
// its creation bytecode in hex.
const solc = require('../stubs/node_modules/solc');
const input = {
  language: 'Solidity',
  sources: { 'TestToken.sol': { content: require('fs').readFileSync(__dirname + '/TestToken.sol', 'utf8') } },
  settings: { evmVersion: 'paris', outputSelection: { '*': { '*': ['evm.bytecode.object'] } } },
};
const output = JSON.parse(solc.compile(JSON.stringify(input)));
const errors = (output.errors || []).filter(e => e.severity === 'error');
if (errors.length) throw new Error(errors.map(e => e.formattedMessage).join('\n'));
process.stdout.write(output.contracts['TestToken.sol'].TestToken.evm.bytecode.object);
