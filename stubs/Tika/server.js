// Stand-in for the Apache Tika server, for local runs only: plain HTTP on 127.0.0.1. Answers the one
// call RallaRen.TextExtraction's TikaTextExtractor (026) makes: PUT /rmeta/text with the document as
// body and a `writeLimit` header (characters; below 0 or missing: no limit). The reply is Tika's JSON
// array with one entry for the document: its text in "X-TIKA:content" and its metadata by Tika's key
// names; text cut at writeLimit adds "X-TIKA:EXCEPTION:write_limit_reached": "true". The type is
// detected from the bytes: PDF is extracted by poppler-utils (pdftotext for the text, pdfinfo for
// title, author, subject, keywords, dates, page count and version), HTML (tags stripped, <title> and
// <meta name> as metadata) and plain text here. Other types and documents that fail to parse get
// 422, as Tika gives for unsupported or unreadable documents. Usage: node server.js [port, default 8446]
const http = require('http'), fs = require('fs'), os = require('os'), path = require('path');
const { execFile } = require('child_process');
const port = Number(process.argv[2] || 8446);

const run = (cmd, args) => new Promise((resolve, reject) =>
  execFile(cmd, args, { maxBuffer: 256 * 1024 * 1024 }, (err, stdout, stderr) => (err ? reject(new Error(stderr || err.message)) : resolve(stdout))));
const iso = (d) => new Date(d).toISOString().replace(/\.000Z$/, 'Z');

async function pdf(body) {
  const dir = fs.mkdtempSync(path.join(os.tmpdir(), 'tika-')), file = path.join(dir, 'doc.pdf');
  try {
    fs.writeFileSync(file, body);
    const text = await run('pdftotext', ['-enc', 'UTF-8', file, '-']);
    const info = {};
    for (const line of (await run('pdfinfo', ['-isodates', '-enc', 'UTF-8', file])).split('\n')) {
      const m = /^([^:]+):\s*(.*)$/.exec(line);
      if (m && m[2]) info[m[1]] = m[2];
    }
    const meta = { 'Content-Type': 'application/pdf' };
    const put = (key, value) => value !== undefined && (meta[key] = value);
    put('dc:title', info.Title);
    put('dc:creator', info.Author);
    put('dc:subject', info.Subject);
    put('meta:keyword', info.Keywords);
    put('xmp:CreatorTool', info.Creator);
    put('pdf:producer', info.Producer);
    put('dcterms:created', info.CreationDate && iso(info.CreationDate));
    put('dcterms:modified', info.ModDate && iso(info.ModDate));
    put('meta:page-count', info.Pages);
    put('xmpTPg:NPages', info.Pages);
    put('pdf:PDFVersion', info['PDF version']);
    put('pdf:encrypted', String(info.Encrypted !== 'no'));
    // pdftotext ends every page with a form feed; Tika separates pages by line breaks.
    return [text.replace(/\f/g, '\n'), meta];
  } finally {
    fs.rmSync(dir, { recursive: true, force: true });
  }
}

const entities = { amp: '&', lt: '<', gt: '>', quot: '"', apos: "'", nbsp: ' ' };
const decode = (s) => s.replace(/&(#x[0-9a-f]+|#\d+|\w+);/gi, (all, e) =>
  e[0] === '#' ? String.fromCodePoint(parseInt(e[1].toLowerCase() === 'x' ? e.slice(2) : e.slice(1), e[1].toLowerCase() === 'x' ? 16 : 10)) : entities[e.toLowerCase()] ?? all);

function html(source, charset) {
  const meta = { 'Content-Type': `text/html; charset=${charset}`, 'Content-Encoding': charset };
  const title = /<title[^>]*>([\s\S]*?)<\/title>/i.exec(source);
  if (title) meta['dc:title'] = decode(title[1]).trim();
  for (const [tag] of source.matchAll(/<meta\b[^>]*>/gi)) {
    const name = /\bname\s*=\s*["']([^"']+)["']/i.exec(tag), content = /\bcontent\s*=\s*["']([^"']*)["']/i.exec(tag);
    if (name && content) meta[name[1]] = decode(content[1]);
  }
  const text = source.replace(/<(head|script|style)\b[\s\S]*?<\/\1\s*>/gi, '')
    .replace(/<\/?(p|div|br|h[1-6]|li|tr|table|ul|ol|section|article|header|footer|blockquote|pre)\b[^>]*>/gi, '\n')
    .replace(/<!--[\s\S]*?-->|<[^>]*>/g, '');
  return [decode(text).replace(/[ \t]+/g, ' ').replace(/ *\n[\n ]*/g, '\n').trim() + '\n', meta];
}

// Tika detects the type from the bytes: PDF magic, HTML markup near the start, otherwise text when
// it decodes (UTF-8, else ISO-8859-1) without control characters; anything else is unsupported.
async function extract(body) {
  if (body.subarray(0, 5).toString('latin1') === '%PDF-') return pdf(body);
  let source, charset = 'UTF-8';
  try { source = new TextDecoder('utf-8', { fatal: true }).decode(body); } catch (e) { source = body.toString('latin1'); charset = 'ISO-8859-1'; }
  if (/[\x00-\x08\x0b\x0e-\x1f]/.test(source)) throw Object.assign(new Error('Unsupported media type: application/octet-stream'), { status: 422 });
  if (/^\s*(<!--[\s\S]*?-->\s*)*<(!doctype html|html|head|body|title)\b/i.test(source)) return html(source, charset);
  return [source, { 'Content-Type': `text/plain; charset=${charset}`, 'Content-Encoding': charset }];
}

http.createServer((req, res) => {
  const chunks = [];
  req.on('data', (c) => chunks.push(c));
  req.on('end', async () => {
    const fail = (status, message) => { res.writeHead(status, { 'Content-Type': 'text/plain' }); res.end(message); };
    if (new URL(req.url, 'http://localhost').pathname !== '/rmeta/text') return fail(404, 'Not Found');
    if (req.method !== 'PUT') return fail(405, 'Method Not Allowed');
    const limit = parseInt(req.headers.writelimit, 10);
    try {
      const [text, meta] = await extract(Buffer.concat(chunks));
      const entry = Object.assign({}, meta);
      if (limit >= 0 && text.length > limit) {
        entry['X-TIKA:content'] = text.slice(0, limit);
        entry['X-TIKA:EXCEPTION:write_limit_reached'] = 'true';
      } else entry['X-TIKA:content'] = text;
      res.writeHead(200, { 'Content-Type': 'application/json; charset=UTF-8' });
      res.end(JSON.stringify([entry]));
    } catch (e) {
      fail(e.status || 422, `org.apache.tika.exception.TikaException: ${e.message}`);
    }
  });
}).listen(port, '127.0.0.1');
