// Stand-in for the gas tracker that EtherService.GetGasPriceGwei reads (its GasTrackerUrl): answers
// ?module=gastracker&action=gasoracle with {"status":"1","result":{"FastGasPrice":"…"}}, the figure
// being the Ethereum node's eth_gasPrice in Gwei.
// Usage: node gas-tracker.js PORT NODE_URL (listens on 127.0.0.1)
const http = require('http');
const [port, nodeUrl] = process.argv.slice(2);

http.createServer(async (req, res) => {
  const query = new URL(req.url, 'http://127.0.0.1').searchParams;
  if (query.get('module') !== 'gastracker' || query.get('action') !== 'gasoracle') {
    res.writeHead(404);
    return res.end();
  }
  try {
    const reply = await fetch(nodeUrl, {
      method: 'POST',
      headers: { 'content-type': 'application/json' },
      body: JSON.stringify({ jsonrpc: '2.0', id: 1, method: 'eth_gasPrice', params: [] }),
    });
    const wei = BigInt((await reply.json()).result);
    const gwei = `${wei / 1000000000n}.${(wei % 1000000000n).toString().padStart(9, '0')}`.replace(/\.?0+$/, '');
    res.writeHead(200, { 'content-type': 'application/json' });
    res.end(JSON.stringify({ status: '1', result: { FastGasPrice: gwei } }));
  } catch (e) {
    res.writeHead(502);
    res.end(String(e));
  }
}).listen(port, '127.0.0.1');
