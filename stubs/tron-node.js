// Stand-in for a Tron node's HTTP API, as TronService reads it (no Tron node can be had here).
// It serves a small chain loaded from a JSON file:
//   {"blocks": [{"number", "blockID", "transactions": [{"txID", ...}]}],
//    "events": [{"block_number", "contract_address", "transaction_id", "event_name", "result"}]}
// Usage: node tron-node.js PORT CHAIN_FILE (listens on 127.0.0.1)
const http = require('http');
const fs = require('fs');
const [port, file] = process.argv.slice(2);
const chain = JSON.parse(fs.readFileSync(file, 'utf8'));

const block = b => (b ? { blockID: b.blockID, block_header: { raw_data: { number: b.number } }, transactions: b.transactions || [] } : {});

function transactionInfo(id) {
  for (const b of chain.blocks) {
    if ((b.transactions || []).some(t => t.txID === id)) {
      return { id, blockNumber: b.number, log: chain.events.filter(e => e.transaction_id === id) };
    }
  }
  return {};
}

// One page of events from the offset in "fingerprint", with a link to the next page while more remain.
function eventPage(req, url, events) {
  const limit = Number(url.searchParams.get('limit') || 20);
  const start = Number(url.searchParams.get('fingerprint') || 0);
  const page = { data: events.slice(start, start + limit), success: true, meta: { page_size: limit } };
  if (start + limit < events.length) {
    url.searchParams.set('fingerprint', start + limit);
    page.meta.links = { next: `http://${req.headers.host}${url.pathname}${url.search}` };
  }
  return page;
}

function answer(req, url, body) {
  let m;
  if (req.method === 'GET' && url.pathname === '/wallet/getnowblock') {
    return block(chain.blocks.reduce((a, b) => (b.number > a.number ? b : a)));
  }
  if (req.method === 'POST' && url.pathname === '/wallet/getblockbynum') {
    return block(chain.blocks.find(b => b.number === body.num));
  }
  if (req.method === 'POST' && url.pathname === '/wallet/gettransactioninfobyid') {
    return transactionInfo(body.value);
  }
  if (req.method === 'GET' && (m = url.pathname.match(/^\/v1\/blocks\/(\d+)\/events$/))) {
    return eventPage(req, url, chain.events.filter(e => e.block_number === Number(m[1])));
  }
  if (req.method === 'GET' && (m = url.pathname.match(/^\/v1\/contracts\/([^/]+)\/events$/))) {
    const number = Number(url.searchParams.get('block_number'));
    return eventPage(req, url, chain.events.filter(e => e.contract_address === m[1] && e.block_number === number));
  }
  return null;
}

http.createServer((req, res) => {
  let text = '';
  req.on('data', chunk => (text += chunk));
  req.on('end', () => {
    const result = answer(req, new URL(req.url, 'http://127.0.0.1'), text ? JSON.parse(text) : {});
    res.writeHead(result ? 200 : 404, { 'content-type': 'application/json' });
    res.end(JSON.stringify(result || { Error: 'no such route' }));
  });
}).listen(port, '127.0.0.1');
