// Stand-in for the Web API of the content enrichment service (the maker's content processing
// service), for local runs only: plain HTTP on 127.0.0.1, no sign-in (031's web client never
// sends the configured account: it asks for default credentials). Answers the one call of 031's
// EnrichmentWebPipeline (PostProcessingMethod WebAPI): POST /api/process with the V1 Item as JSON
// ({ItemProperties: [{Name, Value}], RawData: base64}), with the ProcessedItem it reads: every
// property sent, Title upper-cased and WordCount (words of RawData read as UTF-8 text) added,
// ProcessingItemType Item, ErrorCode 0 and a Log entry (the web pipeline does not read the log).
// Items without a url property get ErrorCode 79 (MissingUrlProperty) and their properties as
// sent; items without RawData ErrorCode 65 (RawDataNotReceived) and a ForceRecrawl property true.
// Other paths 404, a body that is no item 400. Numbers come back as JSON numbers, so a whole
// double (4.0) comes back as 4. The SOAP variant (Cews) has no stand-in.
// Usage: node server.js [port, default 8447]
const http = require('http');
const port = Number(process.argv[2] || 8447);

function send(res, status, body) {
  res.writeHead(status, { 'Content-Type': 'application/json' });
  res.end(JSON.stringify(body));
}

function enrich(item) {
  const props = item.ItemProperties.map((p) => ({ Name: p.Name, Value: p.Value }));
  const find = (name) => props.find((p) => String(p.Name).toLowerCase() === name.toLowerCase());
  if (!find('url')) return { ItemProperties: props, ProcessingItemType: 'Item', ErrorCode: 79, Log: [{ Level: 'Error', Message: 'The item has no url property.' }] };
  const text = Buffer.from(item.RawData || '', 'base64').toString('utf8');
  const title = find('Title');
  if (title && typeof title.Value === 'string') title.Value = title.Value.toUpperCase();
  const words = text.split(/\s+/).filter((w) => w).length;
  props.push({ Name: 'WordCount', Value: words });
  if (!text) props.push({ Name: 'ForceRecrawl', Value: true });
  return {
    ItemProperties: props, RawData: item.RawData, ChildItems: [], ProcessingItemType: 'Item', ErrorCode: text ? 0 : 65,
    Log: [{ Level: 'Info', Message: `Title upper-cased, ${words} words counted.` }],
  };
}

http.createServer((req, res) => {
  let body = '';
  req.on('data', (c) => (body += c));
  req.on('end', () => {
    if (req.method !== 'POST' || new URL(req.url, 'http://x').pathname !== '/api/process') return send(res, 404, { Message: `No resource at ${req.method} ${req.url}.` });
    let item;
    try { item = JSON.parse(body); } catch (e) { item = null; }
    if (!item || !Array.isArray(item.ItemProperties)) return send(res, 400, { Message: 'The body is not an item.' });
    send(res, 200, enrich(item));
  });
}).listen(port, '127.0.0.1');
