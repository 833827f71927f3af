// Stand-in for SAP Business One for local runs and tests (not SAP Business One): one company,
// served on 127.0.0.1. The DI Server SOAP endpoint is POST /dis (BatchInteract adds ?batch=1), the
// Service Layer is under /b1s/v1/ (sl.js); both work on the same company database (db.js).
// Usage: node server.js --port 50100
const http = require('http');
const data = require('./db');
const dis = require('./dis');
const sl = require('./sl');

const args = process.argv.slice(2);
const arg = (name, dflt) => { const i = args.indexOf('--' + name); return i >= 0 ? args[i + 1] : dflt; };
const port = Number(arg('port', 50100));

data.open().then((db) => {
  http.createServer((req, res) => {
    const chunks = [];
    req.on('data', (c) => chunks.push(c));
    req.on('end', () => {
      const url = new URL(req.url, 'http://127.0.0.1');
      if (req.method === 'POST' && url.pathname === '/dis') {
        res.writeHead(200, { 'Content-Type': 'text/xml; charset=utf-8' });
        return res.end(dis.handle(db, Buffer.concat(chunks).toString('utf8')));
      }
      if (url.pathname.startsWith(sl.prefix)) return sl.handle(db, req, res, Buffer.concat(chunks).toString('utf8'), url);
      res.writeHead(404, { 'Content-Type': 'text/plain' });
      res.end('Not found');
    });
  }).listen(port, '127.0.0.1', () => console.log(`SAP Business One stand-in on http://127.0.0.1:${port}/dis and http://127.0.0.1:${port}/b1s/v1`));
});
