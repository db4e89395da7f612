// Stand-in for Apache Solr 8.7+ (a SolrCloud node that also hosts stand-alone cores), for local runs
// only: plain HTTP on 127.0.0.1, everything held in memory. Answers the calls of the Solr targets
// (024 SolrCommunication under 025's SolrTarget and StandAloneTarget), with Solr's JSON answers
// (responseHeader status/QTime; errors as {error: {metadata, msg, code}} and Solr's messages):
// - /solr/admin/collections: LIST, CREATE (numShards; collection.configName, or a copy of _default
//   named <name>.AUTOCREATED as Solr 7.2+ makes), DELETE (its .AUTOCREATED configset goes too,
//   as since Solr 8.7);
// - /solr/admin/configs: LIST, DELETE; /solr/admin/cores: STATUS (the default action), CREATE
//   (configSet=<name>; without one Solr finds no conf/ in the instance folder and refuses);
// - /solr/<index>/: schema/fields (GET), schema (POST add-field, replace-field; lenient JSON as
//   Solr's parser reads it, e.g. "stored": True), update (XML add/delete by id or query; visible at
//   commit=true or after commitWithin ms), select (q and fq: *:*, field:value, field:"phrase",
//   field:*; fl, start, rows) and get (real-time get by id, uncommitted documents too).
// Schemaless as _default: an unknown field is added with a guessed type; values are checked against
// the field type (pint, plong, pdouble, pdate, boolean...) and multiValued as Solr does. Fields are
// returned when stored. Unknown paths get Jetty's 404 page. Usage: node server.js [port, default 8448]
const http = require('http');
const port = Number(process.argv[2] || 8448);

// Field types of the _default configset: multiValued by default or not.
const TYPES = { string: false, strings: true, text_general: true, boolean: false, booleans: true, pint: false, pints: true,
  plong: false, plongs: true, pfloat: false, pfloats: true, pdouble: false, pdoubles: true, pdate: false, pdates: true };
const kind = (type) => (type === 'text_general' ? type : type.replace(/s$/, ''));
const defaultFields = () => ({
  id: { name: 'id', type: 'string', multiValued: false, indexed: true, required: true, stored: true },
  _version_: { name: '_version_', type: 'plong', indexed: false, stored: false },
  _root_: { name: '_root_', type: 'string', docValues: false, indexed: true, stored: false },
  _text_: { name: '_text_', type: 'text_general', multiValued: true, indexed: true, stored: false },
});
const configsets = { _default: { fields: defaultFields() } };
const indexes = {}; // name -> { core: bool, config, schema, docs: Map, pending: [], commitAt }
const copy = (schema) => ({ fields: JSON.parse(JSON.stringify(schema.fields)) });
let clock = 0;

class SolrError extends Error {
  constructor(code, msg, extra) { super(msg); this.code = code; this.extra = extra; }
}
const send = (res, status, body) => {
  res.writeHead(status, { 'Content-Type': 'application/json;charset=utf-8' });
  res.end(JSON.stringify(body));
};
const ok = (started, more) => Object.assign({ responseHeader: { status: 0, QTime: Date.now() - started } }, more);
const validName = (name, what) => {
  if (!name) throw new SolrError(400, 'Missing required parameter: name');
  if (!/^(?!-)[._A-Za-z0-9-]+$/.test(name)) throw new SolrError(400, `Invalid ${what}: [${name}]. ${what} names must consist entirely of periods, underscores, hyphens, and alphanumerics as well not start with a hyphen`);
};

function collections(p, started) {
  const name = p.get('name'), action = (p.get('action') || '').toUpperCase();
  if (action === 'LIST') return ok(started, { collections: Object.keys(indexes).filter((n) => !indexes[n].core) });
  if (action === 'CREATE') {
    validName(name, 'collection');
    if (indexes[name]) throw new SolrError(400, `collection already exists: ${name}`);
    if (!p.get('numShards')) throw new SolrError(400, 'numShards is a required param (when using CompositeId router).');
    let config = p.get('collection.configName'), warning;
    if (config && !configsets[config]) throw new SolrError(400, `Can not find the specified config set: ${config}`);
    if (!config) {
      config = `${name}.AUTOCREATED`;
      configsets[config] = copy(configsets._default);
      warning = `Using _default configset. Data driven schema functionality is enabled by default, which is NOT RECOMMENDED for production use. To turn it off: curl http://{host:port}/solr/${name}/config -d '{"set-user-property": {"update.autoCreateFields":"false"}}'`;
    }
    indexes[name] = { core: false, config, schema: configsets[config], docs: new Map(), pending: [] };
    const node = { responseHeader: { status: 0, QTime: Date.now() - started }, core: `${name}_shard1_replica_n1` };
    return ok(started, { success: { [`127.0.0.1:${port}_solr`]: node }, warning });
  }
  if (action === 'DELETE') {
    if (!indexes[name] || indexes[name].core) throw new SolrError(400, `Could not find collection : ${name}`);
    const config = indexes[name].config;
    delete indexes[name];
    if (config.endsWith('.AUTOCREATED') && !Object.values(indexes).some((i) => i.config === config)) delete configsets[config];
    return ok(started, { success: { [`127.0.0.1:${port}_solr`]: { responseHeader: { status: 0, QTime: 0 } } } });
  }
  throw new SolrError(400, `Unknown action: ${p.get('action')}`);
}

function configs(p, started) {
  const name = p.get('name'), action = (p.get('action') || '').toUpperCase();
  if (action === 'LIST') return ok(started, { configSets: Object.keys(configsets) });
  if (action === 'DELETE') {
    if (!name) throw new SolrError(400, 'ConfigSet name not specified');
    if (!configsets[name]) throw new SolrError(400, `ConfigSet does not exist to delete: ${name}`);
    const user = Object.keys(indexes).find((n) => indexes[n].config === name);
    if (user) throw new SolrError(400, `Can not delete ConfigSet as it is currently being used by collection [${user}]`);
    delete configsets[name];
    return ok(started);
  }
  throw new SolrError(400, `Unknown action: ${p.get('action')}`);
}

function cores(p, started) {
  const name = p.get('name'), action = (p.get('action') || 'STATUS').toUpperCase();
  const info = (n) => ({ name: n, instanceDir: `/var/solr/data/${n}`, dataDir: `/var/solr/data/${n}/data/`, config: 'solrconfig.xml', schema: 'managed-schema', startTime: new Date().toISOString() });
  if (action === 'STATUS') {
    const list = p.get('core') ? [p.get('core')] : Object.keys(indexes).filter((n) => indexes[n].core);
    return ok(started, { initFailures: {}, status: Object.fromEntries(list.map((n) => [n, indexes[n] && indexes[n].core ? info(n) : {}])) });
  }
  if (action === 'CREATE') {
    validName(name, 'core');
    if (indexes[name]) throw new SolrError(400, `Core with name '${name}' already exists.`);
    const config = p.get('configSet');
    if (!config || !configsets[config]) throw new SolrError(500, `Error CREATEing SolrCore '${name}': Unable to create core [${name}] Caused by: Can't find resource 'solrconfig.xml' in classpath or '/var/solr/data/${p.get('instanceDir') || name}'`);
    indexes[name] = { core: true, config: null, schema: copy(configsets[config]), docs: new Map(), pending: [] };
    return ok(started, { core: name });
  }
  throw new SolrError(400, `Unsupported operation: ${p.get('action')}`);
}

// Solr's JSON parser (noggit) also takes unquoted keys and string values: True is the string "True".
const lenientJson = (text) => JSON.parse(text.replace(/"(?:[^"\\]|\\.)*"|(?<![\w.])([A-Za-z_][\w.-]*)/g,
  (m, word) => (word === undefined || ['true', 'false', 'null'].includes(word) ? m : JSON.stringify(word))));
const bool = (v) => String(v).toLowerCase() === 'true'; // Boolean.parseBoolean

function schemaCommands(ix, body, started) {
  let commands;
  try { commands = lenientJson(body); } catch (e) { throw new SolrError(400, `JSON Parse Error: ${e.message}`); }
  const fields = JSON.parse(JSON.stringify(ix.schema.fields)), details = [];
  for (const [command, value] of Object.entries(commands)) {
    for (const def of [].concat(value)) {
      const errors = [], name = def.name;
      if (!['add-field', 'replace-field'].includes(command)) errors.push(`Unknown operation '${command}' `);
      else if (!name) errors.push("No 'name' ");
      else if (!TYPES.hasOwnProperty(def.type)) errors.push(`Field '${name}': Field type '${def.type}' not found.\n`);
      else if (command === 'add-field' && fields[name]) errors.push(`Field '${name}' already exists.\n`);
      else if (command === 'replace-field' && !fields[name]) errors.push(`The field '${name}' is not present in this schema, and so cannot be replaced.\n`);
      if (errors.length) { details.push({ [command]: def, errorMessages: errors }); continue; }
      fields[name] = { name, type: def.type };
      for (const [k, v] of Object.entries(def)) if (k !== 'name' && k !== 'type') fields[name][k] = bool(v);
    }
  }
  // Schema commands are applied all together or not at all.
  if (details.length) throw new SolrError(400, 'error processing commands', { details });
  ix.schema.fields = fields;
  return ok(started);
}

const unescape = (s) => s.replace(/&(lt|gt|amp|quot|apos|#x[0-9a-f]+|#\d+);/gi, (m, e) =>
  ({ lt: '<', gt: '>', amp: '&', quot: '"', apos: "'" })[e.toLowerCase()] || String.fromCodePoint(/^#x/i.test(e) ? parseInt(e.slice(2), 16) : parseInt(e.slice(1), 10)));

// A document's fields checked and converted as Solr's update chain does; unknown fields are added.
function toDoc(ix, pairs) {
  const byName = new Map();
  pairs.forEach(([name, value]) => byName.set(name, (byName.get(name) || []).concat([value])));
  const id = (byName.get('id') || [])[0];
  if (id === undefined) throw new SolrError(400, 'Document is missing mandatory uniqueKey field: id');
  const doc = {};
  for (const [name, values] of byName) {
    let field = ix.schema.fields[name];
    if (!field) {
      const all = (re) => values.every((v) => re.test(v));
      const type = all(/^(true|false)$/i) ? 'booleans' : all(/^-?\d+$/) ? 'plongs' : all(/^-?\d*\.\d+$/) ? 'pdoubles'
        : all(/^\d{4}-\d\d-\d\dT\d\d:\d\d:\d\d(\.\d+)?Z$/) ? 'pdates' : 'text_general';
      field = ix.schema.fields[name] = { name, type };
    }
    const multi = field.multiValued !== undefined ? field.multiValued : TYPES[field.type];
    if (!multi && values.length > 1) throw new SolrError(400, `ERROR: [doc=${id}] multiple values encountered for non multiValued field ${name}: [${values.join(', ')}]`);
    const converted = values.map((v) => {
      const bad = (why) => new SolrError(400, `ERROR: [doc=${id}] Error adding field '${name}'='${v}' msg=${why}`);
      switch (kind(field.type)) {
        case 'pint': case 'plong': if (!/^\s*[+-]?\d+\s*$/.test(v)) throw bad(`For input string: "${v}"`); return Number(v);
        case 'pfloat': case 'pdouble': if (!/^\s*[+-]?(\d+\.?\d*|\.\d+)([eE][+-]?\d+)?\s*$/.test(v)) throw bad(`For input string: "${v}"`); return Number(v);
        case 'pdate': if (!/^\d{4}-\d\d-\d\dT\d\d:\d\d:\d\d(\.\d+)?Z$/.test(v)) throw bad(`Invalid Date String:'${v}'`); return v;
        case 'boolean': return /^[tT1]/.test(v);
        default: return v;
      }
    });
    doc[name] = multi ? converted : converted[0];
  }
  doc._version_ = Date.now() * 1000 + (++clock % 1000);
  return doc;
}

function parseUpdateXml(xml) {
  const ops = [];
  for (const [, tag, inner = ''] of xml.matchAll(/<(add|delete|commit)\b[^>]*?(?:\/>|>([\s\S]*?)<\/\1>)/g)) {
    if (tag === 'commit') ops.push({ commit: true });
    if (tag === 'delete') for (const [, what, value] of inner.matchAll(/<(id|query)>([\s\S]*?)<\/\1>/g)) ops.push({ [what]: unescape(value) });
    if (tag === 'add') for (const [, doc] of inner.matchAll(/<doc\b[^>]*>([\s\S]*?)<\/doc>/g)) {
      const pairs = [...doc.matchAll(/<field\s+([^>]*?)\s*(?:\/>|>([\s\S]*?)<\/field>)/g)].map(([, attrs, text = '']) =>
        [unescape((/name="([^"]*)"/.exec(attrs) || [])[1] || ''), unescape(text)]);
      ops.push({ add: pairs });
    }
  }
  if (!ops.length) throw new SolrError(400, 'Unexpected XML: no add, delete or commit element');
  return ops;
}

// q and fq: *:*, field:*, field:value or field:"phrase"; text_general matches words, ignoring case.
function matcher(ix, query) {
  if (query === '*:*') return () => true;
  const m = /^([\w.-]+):(.+)$/s.exec(query.trim());
  if (!m) throw new SolrError(400, `org.apache.solr.search.SyntaxError: Cannot parse '${query}'`);
  const field = ix.schema.fields[m[1]];
  if (!field) throw new SolrError(400, `undefined field ${m[1]}`);
  const value = m[2].replace(/^"(.*)"$/s, '$1').replace(/\\(.)/g, '$1');
  const words = (s) => String(s).toLowerCase().split(/[^\p{L}\p{N}]+/u).filter((w) => w);
  return (doc) => doc[m[1]] !== undefined && (m[2] === '*' || [].concat(doc[m[1]]).some((v) => {
    if (kind(field.type) !== 'text_general') return String(v) === (typeof v === 'number' ? String(Number(value)) : typeof v === 'boolean' ? String(bool(value)) : value);
    const have = words(v).join(' '), want = words(value).join(' ');
    return want !== '' && ` ${have} `.includes(` ${want} `);
  }));
}

const apply = (ix, docs, ops) => ops.forEach((op) => {
  if (op.add) docs.set(op.add.id, op.add);
  if (op.id !== undefined) docs.delete(op.id);
  if (op.query !== undefined) { const match = matcher(ix, op.query); [...docs.values()].filter(match).forEach((d) => docs.delete(d.id)); }
});
const commit = (ix) => { apply(ix, ix.docs, ix.pending); ix.pending = []; ix.commitAt = undefined; };
const due = (ix) => { if (ix.commitAt !== undefined && Date.now() >= ix.commitAt) commit(ix); };

function update(ix, p, body, contentType, started) {
  if (!/xml/.test(contentType || '')) throw new SolrError(400, `Unsupported ContentType: ${contentType}  Not in: [application/xml, text/xml]`);
  let doCommit = p.get('commit') === 'true';
  for (const op of parseUpdateXml(body)) {
    if (op.commit) doCommit = true;
    else if (op.add) ix.pending.push({ add: toDoc(ix, op.add) });
    else { if (op.query !== undefined) matcher(ix, op.query); ix.pending.push(op); }
  }
  if (doCommit) commit(ix);
  else if (p.get('commitWithin')) ix.commitAt = Math.min(ix.commitAt || Infinity, Date.now() + Number(p.get('commitWithin')));
  return { responseHeader: Object.assign(ix.core ? {} : { rf: 1 }, { status: 0, QTime: Date.now() - started }) };
}

function output(ix, doc, fl) {
  const wanted = (fl || '*').split(/[,\s]+/).filter((f) => f);
  const shown = (name) => name === '_version_' || (ix.schema.fields[name] || {}).stored !== false;
  return Object.fromEntries(Object.entries(doc).filter(([name]) => shown(name) && (wanted.includes('*') || wanted.includes(name))));
}

function select(ix, p, started) {
  due(ix);
  const matches = [p.get('q') || '*:*', ...p.getAll('fq')].map((q) => matcher(ix, q));
  const found = [...ix.docs.values()].filter((d) => matches.every((m) => m(d)));
  const start = Number(p.get('start') || 0), rows = Number(p.get('rows') || 10);
  const docs = found.slice(start, start + rows).map((d) => output(ix, d, p.get('fl')));
  return { responseHeader: { status: 0, QTime: Date.now() - started, params: Object.fromEntries(p) }, response: { numFound: found.length, start, numFoundExact: true, docs } };
}

function realTimeGet(ix, p) {
  due(ix);
  const docs = new Map(ix.docs);
  apply(ix, docs, ix.pending);
  const one = (id) => (docs.has(id) ? output(ix, docs.get(id), p.get('fl')) : null);
  if (p.get('id') !== null) return { doc: one(p.get('id')) };
  const list = (p.get('ids') || '').split(',').filter((id) => id).map(one).filter((d) => d);
  return { response: { numFound: list.length, start: 0, docs: list } };
}

function notFound(res, path) {
  res.writeHead(404, { 'Content-Type': 'text/html;charset=iso-8859-1' });
  res.end(`<html>\n<head>\n<meta http-equiv="Content-Type" content="text/html;charset=utf-8"/>\n<title>Error 404 Not Found</title>\n</head>\n<body><h2>HTTP ERROR 404 Not Found</h2>\n<table>\n<tr><th>URI:</th><td>${path}</td></tr>\n<tr><th>STATUS:</th><td>404</td></tr>\n<tr><th>MESSAGE:</th><td>Not Found</td></tr>\n<tr><th>SERVLET:</th><td>default</td></tr>\n</table>\n\n</body>\n</html>\n`);
}

http.createServer((req, res) => {
  let body = '';
  req.setEncoding('utf8');
  req.on('data', (c) => (body += c));
  req.on('end', () => {
    const started = Date.now(), url = new URL(req.url, 'http://127.0.0.1'), p = url.searchParams;
    const parts = url.pathname.split('/').filter((x) => x).map(decodeURIComponent);
    try {
      if (parts[0] !== 'solr' || parts.length < 2) return notFound(res, url.pathname);
      if (parts[1] === 'admin' && parts.length === 3) {
        const admin = { collections, configs, cores }[parts[2]];
        return admin ? send(res, 200, admin(p, started)) : notFound(res, url.pathname);
      }
      const ix = indexes[parts[1]], handler = parts.slice(2).join('/');
      if (!ix) return notFound(res, url.pathname);
      if (handler === 'update' && req.method === 'POST') return send(res, 200, update(ix, p, body, req.headers['content-type'], started));
      if (handler === 'select') return send(res, 200, select(ix, p, started));
      if (handler === 'get') return send(res, 200, realTimeGet(ix, p));
      if (handler === 'schema/fields' && req.method === 'GET') {
        const fields = Object.values(ix.schema.fields).sort((a, b) => a.name.localeCompare(b.name));
        return send(res, 200, ok(started, { fields }));
      }
      if (handler === 'schema' && req.method === 'POST') return send(res, 200, schemaCommands(ix, body, started));
      return notFound(res, url.pathname);
    } catch (e) {
      const code = e instanceof SolrError ? e.code : 500;
      const error = Object.assign({ metadata: ['error-class', 'org.apache.solr.common.SolrException', 'root-error-class', 'org.apache.solr.common.SolrException'] }, e.extra, { msg: e.message, code });
      send(res, code, { responseHeader: { status: code, QTime: Date.now() - started }, error });
    }
  });
}).listen(port, '127.0.0.1');
