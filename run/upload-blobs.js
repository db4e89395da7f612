// Uploads the README's sample blobs to azurite's devstoreaccount1 (production-style host name,
// https on 443), signed with the emulator's well-known shared key. Containers and blobs that
// already exist are kept as they are. Usage: node upload-blobs.js <CA certificate of the emulator>
const https = require('https'), crypto = require('crypto'), fs = require('fs');
const account = 'devstoreaccount1', host = `${account}.blob.localhost`;
const key = Buffer.from('Eby8vdM02xNOcqFlqUwJPLlmEtlCDXJ1OUzFT50uSRZ6IFsuFq2UVErCz4I6tq/K1SZFPTOtr/KBHBeksoGMGw==', 'base64');
const ca = fs.readFileSync(process.argv[2]);
const blobs = [
  ['docs/readme.txt', 'Azure Blob connector sample: a plain text file.', { 'x-ms-meta-department': 'Research%20Lab' }],
  ['docs/reports/2021/summary.txt', 'Quarterly summary for 2021.'],
  ['docs/notes.md', '# Notes\nThe third blob of the docs container.'],
  ['media/logo.svg', '<svg xmlns="http://www.w3.org/2000/svg"/>'],
];

function send(method, path, query, body, extra = {}) {
  const headers = { 'x-ms-date': new Date().toUTCString(), 'x-ms-version': '2020-10-02', ...extra };
  const length = body ? Buffer.byteLength(body) : 0;
  const canonicalHeaders = Object.keys(headers).filter((h) => h.startsWith('x-ms-')).sort().map((h) => `${h}:${headers[h]}\n`).join('');
  const canonicalQuery = Object.keys(query).sort().map((q) => `\n${q}:${query[q]}`).join('');
  const std = ['content-encoding', 'content-language', 'content-length', 'content-md5', 'content-type', 'date', 'if-modified-since', 'if-match', 'if-none-match', 'if-unmodified-since', 'range'];
  const toSign = [method, ...std.map((h) => (h === 'content-length' ? length || '' : extra[h] || ''))].join('\n') + '\n'
    + canonicalHeaders + `/${account}${path}` + canonicalQuery;
  headers.Authorization = `SharedKey ${account}:${crypto.createHmac('sha256', key).update(toSign, 'utf8').digest('base64')}`;
  headers['content-length'] = length;
  const qs = Object.keys(query).map((q) => `${q}=${query[q]}`).join('&');
  return new Promise((resolve, reject) => {
    const req = https.request({ host: '127.0.0.1', servername: host, port: 443, method, path: path + (qs ? '?' + qs : ''), headers: { ...headers, host }, ca }, (res) => {
      res.resume();
      res.on('end', () => (res.statusCode < 300 || res.statusCode === 409 ? resolve(res.statusCode) : reject(new Error(`${method} ${path}: ${res.statusCode}`))));
    });
    req.on('error', reject);
    req.end(body);
  });
}

(async () => {
  for (const container of new Set(blobs.map(([name]) => name.split('/')[0]))) await send('PUT', `/${container}`, { restype: 'container' });
  for (const [name, text, meta] of blobs) {
    await send('PUT', `/${name}`, {}, text, { 'x-ms-blob-type': 'BlockBlob', 'if-none-match': '*', 'content-type': 'text/plain', ...meta });
  }
  console.log(`sample blobs in ${blobs.length} places on https://${host}/`);
})().catch((e) => { console.error(e.message); process.exit(1); });
