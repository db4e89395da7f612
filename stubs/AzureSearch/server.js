// Stand-in for the Azure AI Search REST service, for local runs only. Answers the calls that
// RallaRen.AzureSearch.Indexing (002) makes through Azure.Search.Documents 11.5.1: list index names,
// create, get, create-or-update and delete an index (field names, types and a single key checked;
// an existing field keeps its type), document batches (upload, merge, mergeOrUpload, delete; fields
// the index lacks refuse the batch), and searches with `field eq 'value'` filters, select, skip,
// top, count and ordering on one field. Holds everything in memory; every call needs an api-key
// header holding the service's admin key (data.json; 403 otherwise). Errors have the service's
// shape ({"error":{"code","message"}}).
// Usage: node server.js <port> <state dir holding tls.pem, tls-key.pem>
const https = require('https'), fs = require('fs'), path = require('path');
const [port, state] = [Number(process.argv[2] || 8450), process.argv[3] || '/var/lib/rallaren-connectors'];
const data = JSON.parse(fs.readFileSync(path.join(__dirname, 'data.json'), 'utf8'));
const indexes = {};
const scalar = ['String', 'Int32', 'Int64', 'Double', 'Boolean', 'DateTimeOffset', 'GeographyPoint', 'ComplexType', 'Single', 'Half', 'Int16', 'SByte', 'Byte'].map((t) => 'Edm.' + t);

function send(res, status, body) {
  res.writeHead(status, { 'Content-Type': 'application/json; odata.metadata=minimal' });
  res.end(body === undefined ? '' : JSON.stringify(body));
}
const fail = (res, status, code, message) => send(res, status, { error: { code, message } });

function fieldProblem(index) {
  if (!/^[a-z0-9][a-z0-9-]{0,126}[a-z0-9]$/.test(index.name || '') || /--/.test(index.name)) return `Invalid index name '${index.name}'.`;
  const fields = index.fields || [];
  for (const f of fields) {
    if (!/^[A-Za-z][A-Za-z0-9_]{0,127}$/.test(f.name || '')) return `Invalid field name '${f.name}'. Field names must start with a letter and contain only letters, digits or underscores.`;
    const m = /^Collection\((.+)\)$/.exec(f.type || '');
    if (!scalar.includes(m ? m[1] : f.type)) return `Field '${f.name}' has an invalid type '${f.type}'.`;
  }
  const keys = fields.filter((f) => f.key);
  if (keys.length !== 1 || keys[0].type !== 'Edm.String') return 'The index must have exactly one key field of type Edm.String.';
  return null;
}

function withBody(req, then) {
  let body = '';
  req.on('data', (c) => (body += c));
  req.on('end', () => { let json = null; try { json = body ? JSON.parse(body) : {}; } catch (e) { json = undefined; } then(json); });
}

function putIndex(res, name, index, create) {
  if (!index || index.name !== name) return fail(res, 400, 'InvalidRequestParameter', 'The index name in the body must match the one in the address.');
  const problem = fieldProblem(index);
  if (problem) return fail(res, 400, 'InvalidRequestParameter', problem);
  const old = indexes[name];
  if (old && create) return fail(res, 409, 'ResourceNameAlreadyInUse', `Cannot create index '${name}' because it already exists.`);
  if (old) {
    const changed = old.definition.fields.find((f) => { const n = index.fields.find((x) => x.name === f.name); return n && n.type !== f.type; });
    if (changed) return fail(res, 400, 'OperationNotAllowed', `Existing field '${changed.name}' cannot be changed from type '${changed.type}'.`);
  }
  index['@odata.etag'] = `"${Date.now()}"`;
  indexes[name] = { definition: index, docs: old ? old.docs : {} };
  send(res, old ? 200 : 201, index);
}

function batch(res, ix, body) {
  const fields = ix.definition.fields, key = fields.find((f) => f.key).name;
  for (const doc of body.value || []) {
    const unknown = Object.keys(doc).find((k) => k !== '@search.action' && !fields.some((f) => f.name === k));
    if (unknown) return fail(res, 400, 'InvalidRequestParameter', `The request is invalid. Details: The property '${unknown}' does not exist on type 'search.documentFields'. Make sure to only use property names that are defined by the type.`);
    if (typeof doc[key] !== 'string' || !/^[A-Za-z0-9_\-=]+$/.test(doc[key])) return fail(res, 400, 'InvalidRequestParameter', `Document key '${doc[key]}' is missing or holds characters a key cannot hold.`);
  }
  const results = (body.value || []).map((doc) => {
    const action = doc['@search.action'] || 'upload', id = doc[key], values = Object.assign({}, doc);
    delete values['@search.action'];
    if (action === 'delete') { delete ix.docs[id]; return { key: id, status: true, errorMessage: null, statusCode: 200 }; }
    if (action === 'merge' && !ix.docs[id]) return { key: id, status: false, errorMessage: 'Document not found.', statusCode: 404 };
    const created = !ix.docs[id];
    ix.docs[id] = action === 'upload' ? values : Object.assign(ix.docs[id] || {}, values);
    return { key: id, status: true, errorMessage: null, statusCode: created ? 201 : 200 };
  });
  send(res, results.every((r) => r.status) ? 200 : 207, { value: results });
}

function search(res, ix, q) {
  let docs = Object.values(ix.docs);
  if (q.filter) {
    const m = /^(\w+) eq '((?:[^']|'')*)'$/.exec(q.filter);
    if (!m) return fail(res, 400, 'InvalidRequestParameter', `Invalid expression: '${q.filter}' is not supported.`);
    docs = docs.filter((d) => String(d[m[1]]) === m[2].replace(/''/g, "'"));
  }
  if (q.orderby) {
    const [field, dir] = q.orderby.split(' ');
    docs.sort((a, b) => (String(a[field]) < String(b[field]) ? -1 : String(a[field]) > String(b[field]) ? 1 : 0) * (dir === 'desc' ? -1 : 1));
  }
  const count = docs.length, select = q.select ? q.select.split(',').map((s) => s.trim()) : null;
  docs = docs.slice(q.skip || 0, (q.skip || 0) + (q.top || 50)).map((d) => {
    const out = { '@search.score': 1 };
    for (const [k, v] of Object.entries(d)) if (!select || select.includes(k)) out[k] = v;
    return out;
  });
  const body = { value: docs };
  if (q.count) body['@odata.count'] = count;
  send(res, 200, body);
}

https.createServer({ key: fs.readFileSync(path.join(state, 'tls-key.pem')), cert: fs.readFileSync(path.join(state, 'tls.pem')) }, (req, res) => {
  const url = new URL(req.url, `https://${req.headers.host}`);
  if (!req.headers['api-key']) return fail(res, 403, 'Forbidden', 'An api-key header is required.');
  if (req.headers['api-key'] !== data.adminKey) return fail(res, 403, 'Forbidden', 'The api-key is not a valid admin key of this service.');
  const m = /^\/indexes(?:\('([^']*)'\))?(\/docs\/(.+))?$/.exec(decodeURIComponent(url.pathname));
  if (!m) return fail(res, 404, 'ResourceNotFound', `No resource at '${url.pathname}'.`);
  const [name, docs, op] = [m[1], m[2], m[3]], ix = name && indexes[name];
  withBody(req, (body) => {
    if (body === undefined) return fail(res, 400, 'InvalidRequestBody', 'The request body is not valid JSON.');
    if (!name && req.method === 'GET') return send(res, 200, { value: Object.values(indexes).map((i) => (url.searchParams.get('$select') === 'name' ? { name: i.definition.name } : i.definition)) });
    if (!name && req.method === 'POST') return putIndex(res, body.name, body, true);
    if (name && !docs && req.method === 'PUT') return putIndex(res, name, body, false);
    if (!ix) return fail(res, 404, 'ResourceNotFound', `No index with the name '${name}' was found in the service.`);
    if (!docs && req.method === 'GET') return send(res, 200, ix.definition);
    if (!docs && req.method === 'DELETE') { delete indexes[name]; return send(res, 204); }
    if (op === 'search.index' && req.method === 'POST') return batch(res, ix, body);
    if (op === 'search.post.search' && req.method === 'POST') return search(res, ix, body);
    fail(res, 400, 'InvalidRequest', 'Unsupported request.');
  });
}).listen(port, '127.0.0.1');
