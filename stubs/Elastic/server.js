// Stand-in for an Elasticsearch 7 cluster (and, reached as localhost, a 5.x one), for local runs
// only: answers the REST calls of RallaRen.Elasticsearch (006) as the Elastic and OpenSearch
// targets (007, 008) make them: cluster info, index create/exists/delete, mapping put/get and
// field mapping get, _bulk index and delete, _search (bool/terms/ids/match_all, from/size,
// _source includes), _delete_by_query, _refresh, _count and document get. Documents and mappings
// are held in memory. Every call needs one of the logins of data.json: Basic user, ApiKey, a
// Bearer token issued by the sign-in stand-in (stubs/AzureLogin) for tokenAudience, or an AWS
// SigV4 Authorization header (well formed, scope date = x-amz-date, an access key of awsKeys and
// the SigV4 signature of the request with that key's secret; 403 otherwise, as AWS answers).
// Usage: node server.js <port>
const http = require('http'), fs = require('fs'), path = require('path');
const port = Number(process.argv[2] || 8449);
const data = JSON.parse(fs.readFileSync(path.join(__dirname, 'data.json'), 'utf8'));
const indices = {}; // name -> { mappings: { _meta, properties }, settings, docs: Map }

function send(res, status, body) {
  res.writeHead(status, { 'Content-Type': 'application/json' });
  res.end(body === undefined ? '' : JSON.stringify(body));
}
function error(res, status, type, reason, extra) {
  const e = Object.assign({ type, reason }, extra || {});
  send(res, status, { error: { root_cause: [e], type, reason }, status });
}

const { sigV4 } = require('../SigV4/sigv4.js');

function authProblem(req, body) {
  const h = req.headers.authorization || '';
  const [scheme, value] = [h.split(' ')[0], h.slice(h.indexOf(' ') + 1)];
  if (scheme === 'Basic') {
    const [u, p] = Buffer.from(value, 'base64').toString().split(':');
    return data.users.some((x) => x.name === u && x.password === p) ? null : `unable to authenticate user [${u}]`;
  }
  if (scheme === 'ApiKey') return data.apiKeys.includes(value) ? null : 'unable to authenticate with provided credentials';
  if (scheme === 'Bearer') {
    try {
      const claims = JSON.parse(Buffer.from(value.split('.')[1], 'base64').toString());
      if (claims.aud !== data.tokenAudience) return `token audience [${claims.aud}] is not this cluster`;
      return claims.exp * 1000 > Date.now() ? null : 'token expired';
    } catch (e) { return 'unable to authenticate with provided token'; }
  }
  if (scheme === 'AWS4-HMAC-SHA256') {
    const m = /^Credential=([^/]+)\/(\d{8})\/([\w-]+)\/(es|aoss)\/aws4_request, SignedHeaders=([a-z0-9;:-]+), Signature=([0-9a-f]{64})$/.exec(value);
    const amzDate = req.headers['x-amz-date'] || '';
    if (!m || !/^\d{8}T\d{6}Z$/.test(amzDate)) return 'malformed AWS Signature Version 4 header';
    if (!m[5].split(';').includes('x-amz-date') || !m[5].split(';').includes('host')) return 'host and x-amz-date must be signed';
    if (amzDate.slice(0, 8) !== m[2]) return 'credential scope date does not match x-amz-date';
    const key = data.awsKeys.find((k) => k.accessKey === m[1]);
    if (!key) return 'The security token included in the request is invalid.';
    return sigV4(req, body, `${m[2]}/${m[3]}/${m[4]}/aws4_request`, m[5], key.secretKey) === m[6] ? null
      : 'The request signature we calculated does not match the signature you provided. Check your AWS Secret Access Key and signing method. Consult the service documentation for details.';
  }
  return 'missing authentication credentials for REST request';
}

const typeOf = (v) => typeof v === 'boolean' ? 'boolean' : typeof v === 'number' ? (Number.isInteger(v) ? 'long' : 'float')
  : typeof v === 'string' ? (/^\d{4}-\d{2}-\d{2}T/.test(v) ? 'date' : 'text') : v && typeof v === 'object' && !Array.isArray(v) ? 'object' : null;

// Dynamic mapping of a document's fields; answers a mapper_parsing_exception on a type clash.
function mapDocument(props, doc, prefix) {
  for (const [k, raw] of Object.entries(doc)) {
    const values = Array.isArray(raw) ? raw : [raw];
    for (const v of values) {
      if (v === null) continue;
      const t = typeOf(v), field = prefix + k;
      if (!props[k]) props[k] = t === 'object' ? { properties: {} } : t === 'text' ? { type: 'text', fields: { keyword: { type: 'keyword', ignore_above: 256 } } } : { type: t };
      const mapped = props[k];
      if (t === 'object') { const p = mapDocument(mapped.properties || (mapped.properties = {}), v, field + '.'); if (p) return p; continue; }
      const numeric = ['long', 'float', 'integer', 'double'];
      if (numeric.includes(mapped.type) && !(typeof v === 'number' || (typeof v === 'string' && v.trim() !== '' && !isNaN(Number(v)))))
        return `failed to parse field [${field}] of type [${mapped.type}] in document. Preview of field's value: '${v}'`;
      if (mapped.type === 'boolean' && typeof v !== 'boolean' && v !== 'true' && v !== 'false')
        return `failed to parse field [${field}] of type [boolean] in document. Preview of field's value: '${v}'`;
    }
  }
  return null;
}

function createIndex(name, body) {
  indices[name] = { settings: (body && body.settings) || {}, mappings: { properties: {} }, docs: new Map() };
}
const getPath = (doc, f) => f.split('.').reduce((o, k) => (o == null ? undefined : o[k]), doc);
function matches(doc, id, q) {
  if (!q || q.match_all) return true;
  if (q.ids) return q.ids.values.includes(id);
  if (q.terms) {
    const [f, values] = Object.entries(q.terms)[0];
    if (f === '_id') return values.includes(id);
    const v = getPath(doc, f.replace(/\.keyword$/, ''));
    return (Array.isArray(v) ? v : [v]).some((x) => x != null && values.includes(String(x)));
  }
  if (q.term) { const [f, t] = Object.entries(q.term)[0]; const v = getPath(doc, f.replace(/\.keyword$/, '')); return v != null && String(v) === String(t.value !== undefined ? t.value : t); }
  if (q.bool) {
    const b = q.bool, all = (l) => (l || []).every((c) => matches(doc, id, c));
    if (!all(b.must) || !all(b.filter) || (b.must_not || []).some((c) => matches(doc, id, c))) return false;
    return !b.should || !b.should.length || b.should.some((c) => matches(doc, id, c));
  }
  return false;
}
function hitsOf(names, query) {
  const hits = [];
  for (const n of names) for (const [id, doc] of indices[n].docs) if (matches(doc, id, query)) hits.push({ _index: n, _type: '_doc', _id: id, _score: 1.0, _source: doc });
  return hits;
}
const pick = (doc, includes) => !includes ? doc : Object.fromEntries(includes.filter((f) => f in doc).map((f) => [f, doc[f]]));

function handle(req, res, body, v5) {
  const url = new URL(req.url, 'http://x'), parts = url.pathname.split('/').filter((x) => x).map(decodeURIComponent);
  const m = req.method, json = () => (body ? JSON.parse(body) : {});
  if (!parts.length && m === 'GET') return send(res, 200, { name: 'stand-in', cluster_name: 'rallaren-local', cluster_uuid: 'local', version: { number: v5 ? '5.6.16' : '7.17.9', lucene_version: v5 ? '6.6.1' : '8.11.1' }, tagline: 'You Know, for Search' });
  if (parts[0] === '_bulk' || parts[1] === '_bulk') return bulk(res, body, parts[1] === '_bulk' ? parts[0] : null);
  const names = parts[0] ? parts[0].split(',') : [], name = names[0], idx = indices[name], op = parts[1];
  const missing = () => error(res, 404, 'index_not_found_exception', `no such index [${names.find((n) => !indices[n])}]`, { index: names.find((n) => !indices[n]) });
  if (!op) {
    if (m === 'HEAD') return send(res, idx ? 200 : 404);
    if (m === 'PUT') { if (idx) return error(res, 400, 'resource_already_exists_exception', `index [${name}/local] already exists`, { index: name }); createIndex(name, json()); return send(res, 200, { acknowledged: true, shards_acknowledged: true, index: name }); }
    if (m === 'DELETE') { if (!idx) return missing(); delete indices[name]; return send(res, 200, { acknowledged: true }); }
    if (m === 'GET') return idx ? send(res, 200, { [name]: { aliases: {}, mappings: idx.mappings, settings: { index: idx.settings } } }) : missing();
  }
  if (names.some((n) => !indices[n])) return missing();
  if (op === '_mapping' && m === 'PUT') {
    const req2 = json();
    for (const n of names) {
      const props = indices[n].mappings.properties;
      for (const [f, def] of Object.entries(req2.properties || {}))
        if (props[f] && props[f].type && def.type && props[f].type !== def.type) return error(res, 400, 'illegal_argument_exception', `mapper [${f}] cannot be changed from type [${props[f].type}] to [${def.type}]`);
      Object.assign(props, req2.properties || {});
      if (req2._meta) indices[n].mappings._meta = req2._meta;
    }
    return send(res, 200, { acknowledged: true });
  }
  if (op === '_mapping' && m === 'GET' && parts[2] === 'field') {
    const out = {};
    for (const n of names) {
      const mappings = {};
      for (const f of parts[3].split(',')) { const def = getPath(indices[n].mappings.properties, f.split('.').join('.properties.')); if (def) mappings[f] = { full_name: f, mapping: { [f.split('.').pop()]: def } }; }
      out[n] = { mappings: v5 ? { doc: mappings } : mappings };
    }
    return send(res, 200, out);
  }
  if (op === '_mapping' && m === 'GET') return send(res, 200, Object.fromEntries(names.map((n) => [n, { mappings: v5 ? { doc: indices[n].mappings } : indices[n].mappings }])));
  if (op === '_search') {
    const q = json(), all = hitsOf(names, q.query), from = q.from || 0, size = q.size === undefined ? 10 : q.size;
    const hits = all.slice(from, from + size).map((h) => Object.assign(h, { _source: pick(h._source, q._source && q._source.includes) }));
    return send(res, 200, { took: 1, timed_out: false, _shards: { total: 1, successful: 1, skipped: 0, failed: 0 }, hits: { total: v5 ? all.length : { value: all.length, relation: 'eq' }, max_score: hits.length ? 1.0 : null, hits } });
  }
  if (op === '_delete_by_query' && m === 'POST') {
    const hits = hitsOf(names, json().query);
    for (const h of hits) indices[h._index].docs.delete(h._id);
    return send(res, 200, { took: 1, timed_out: false, total: hits.length, deleted: hits.length, failures: [] });
  }
  if (op === '_refresh') return send(res, 200, { _shards: { total: 1, successful: 1, failed: 0 } });
  if (op === '_count') return send(res, 200, { count: hitsOf(names, json().query).length });
  if ((op === '_doc' || op === 'doc') && parts[2] && m === 'GET') {
    const doc = idx.docs.get(parts[2]);
    return send(res, doc ? 200 : 404, Object.assign({ _index: name, _type: '_doc', _id: parts[2], found: !!doc }, doc ? { _source: doc } : {}));
  }
  error(res, 400, 'invalid_request', `no handler for [${m} ${url.pathname}]`);
}

function bulk(res, body, defaultIndex) {
  const lines = body.split('\n').filter((l) => l.trim()), items = [];
  for (let i = 0; i < lines.length; i++) {
    const action = JSON.parse(lines[i]), [kind, meta] = Object.entries(action)[0];
    const name = meta._index || defaultIndex;
    if (kind === 'delete') {
      const found = !!(indices[name] && indices[name].docs.delete(meta._id));
      items.push({ delete: { _index: name, _type: '_doc', _id: meta._id, result: found ? 'deleted' : 'not_found', status: found ? 200 : 404 } });
      continue;
    }
    const doc = JSON.parse(lines[++i]), id = meta._id || Math.random().toString(36).slice(2, 14);
    if (!indices[name]) createIndex(name);
    const problem = mapDocument(indices[name].mappings.properties, doc, '');
    if (problem) { items.push({ [kind]: { _index: name, _type: '_doc', _id: id, status: 400, error: { type: 'mapper_parsing_exception', reason: problem } } }); continue; }
    const existed = indices[name].docs.has(id);
    indices[name].docs.set(id, doc);
    items.push({ [kind]: { _index: name, _type: '_doc', _id: id, _version: 1, result: existed ? 'updated' : 'created', status: existed ? 200 : 201 } });
  }
  send(res, 200, { took: 1, errors: items.some((x) => Object.values(x)[0].error), items });
}

http.createServer((req, res) => {
  let body = '';
  req.on('data', (c) => (body += c));
  req.on('end', () => {
    const problem = authProblem(req, body);
    if (problem && (req.headers.authorization || '').startsWith('AWS4-HMAC-SHA256')) return send(res, 403, { message: problem });
    if (problem) return error(res, 401, 'security_exception', problem);
    try { handle(req, res, body, (req.headers.host || '').startsWith('localhost')); }
    catch (e) { error(res, 400, 'parse_exception', String(e.message)); }
  });
}).listen(port, '127.0.0.1');
