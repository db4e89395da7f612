// Stand-in for Microsoft Graph v1.0, for local runs only. Serves the directory reads
// RallaRen.Connectors.AzureBlob makes through Microsoft.Graph (users, groups and a group's direct
// members) and those of the Azure AD security directory of 021 (a user by id or principal name, a
// group by id, $filter equality on users and groups, transitiveMemberOf of a user or group, and the
// user entity's properties in $metadata), from data.json, honouring $select, $top and paging by
// @odata.nextLink (pages of data.json's defaultPageSize when no $top is asked); and the external
// connections of Microsoft Search that 011's connection and schema managers keep (create, read,
// delete; schema registered through an operation that completes after schemaProvisionSeconds) and
// the external items 012's target puts, reads back and deletes, held in memory. Requests need a bearer token whose audience is Graph.
// Usage: node server.js <port> <state dir holding tls.pem, tls-key.pem>
const https = require('https'), fs = require('fs'), path = require('path');
const [port, state] = [Number(process.argv[2] || 8443), process.argv[3] || '.'];
const data = JSON.parse(fs.readFileSync(path.join(__dirname, 'data.json'), 'utf8'));

function send(res, status, body) {
  res.writeHead(status, { 'Content-Type': 'application/json' });
  res.end(JSON.stringify(body));
}

function tokenProblem(req) {
  const m = /^Bearer (.+)$/.exec(req.headers.authorization || '');
  if (!m) return 'Access token is empty.';
  try {
    const claims = JSON.parse(Buffer.from(m[1].split('.')[1].replace(/-/g, '+').replace(/_/g, '/'), 'base64'));
    // The public Graph resource, or this server's own address as a national cloud's Graph is named.
    if (![data.audience, `https://${req.headers.host}`].includes(claims.aud.replace(/\/$/, ''))) return 'Invalid audience.';
    if (claims.exp * 1000 < Date.now()) return 'Access token has expired.';
  } catch (e) { return 'Invalid JWT token.'; }
  return null;
}

function pick(url, item, out) {
  const select = (url.searchParams.get('$select') || '').split(',').filter((x) => x);
  for (const [k, v] of Object.entries(item)) if (k !== 'members' && (!select.length || select.includes(k) || k === 'id')) out[k] = v;
  return out;
}

// $filter=<property> eq '<value>' (quotes doubled inside), the one form the directory sends.
function filtered(url, items) {
  const f = url.searchParams.get('$filter');
  if (!f) return items;
  const m = /^(\w+) eq '((?:[^']|'')*)'$/.exec(f);
  if (!m) return null;
  const value = m[2].replace(/''/g, "'");
  return items.filter((i) => String(i[m[1]]).toLowerCase() === value.toLowerCase());
}

// Every group holding the object, directly or through groups it is in.
function transitiveMemberOf(id) {
  const found = [];
  const walk = (member) => data.groups.filter((g) => g.members.includes(member) && !found.includes(g)).forEach((g) => { found.push(g); walk(g.id); });
  walk(id);
  return found;
}

function metadata(res) {
  // Property types as the users in data.json hold them; an object value is a complex graph type.
  const edm = (k, v) => (Array.isArray(v) ? 'Collection(Edm.String)' : typeof v === 'boolean' ? 'Edm.Boolean' : v !== null && typeof v === 'object' ? 'graph.' + k : 'Edm.String');
  const props = {};
  data.users.forEach((u) => Object.entries(u).forEach(([k, v]) => { if (!props[k] || v !== null) props[k] = edm(k, v); }));
  const xml = '<?xml version="1.0" encoding="utf-8"?><edmx:Edmx Version="4.0" xmlns:edmx="http://docs.oasis-open.org/odata/ns/edmx"><edmx:DataServices>'
    + '<Schema Namespace="microsoft.graph" xmlns="http://docs.oasis-open.org/odata/ns/edm"><EntityType Name="user" BaseType="graph.directoryObject" OpenType="true">'
    + Object.entries(props).map(([k, t]) => `<Property Name="${k}" Type="${t}" />`).join('') + '</EntityType></Schema></edmx:DataServices></edmx:Edmx>';
  res.writeHead(200, { 'Content-Type': 'application/xml' });
  res.end(xml);
}

function page(res, url, items, type) {
  const top = Number(url.searchParams.get('$top') || data.defaultPageSize), skip = Number(url.searchParams.get('$skiptoken') || 0);
  items = filtered(url, items);
  if (!items) return send(res, 400, { error: { code: 'BadRequest', message: 'Invalid filter clause.' } });
  const value = items.slice(skip, skip + top).map((item) => pick(url, item, { '@odata.type': `#microsoft.graph.${item.userPrincipalName ? 'user' : 'group'}` }));
  const body = { '@odata.context': `https://${url.host}/v1.0/$metadata#${type}`, value };
  if (skip + top < items.length) {
    const next = new URL(url.href);
    next.searchParams.set('$skiptoken', String(skip + top));
    body['@odata.nextLink'] = next.href;
  }
  send(res, 200, body);
}

const connections = {}, operations = {};
const types = ['String', 'Int64', 'Double', 'DateTime', 'Boolean'].flatMap((t) => [t, t + 'Collection']).map((t) => t.toLowerCase());

function external(req, res, url, parts, body) {
  const [id, sub, opId] = [parts[3], parts[4], parts[5]], conn = connections[id];
  const notFound = () => send(res, 404, { error: { code: 'NotFound', message: `Connection '${id}' was not found.` } });
  if (req.method === 'POST' && !id) {
    const c = JSON.parse(body || '{}');
    if (!/^[a-zA-Z0-9]{3,32}$/.test(c.id || '')) return send(res, 400, { error: { code: 'BadRequest', message: 'The connection id must be 3 to 32 letters or digits.' } });
    if (connections[c.id]) return send(res, 409, { error: { code: 'Conflict', message: `Connection '${c.id}' already exists.` } });
    connections[c.id] = { connection: { id: c.id, name: c.name, description: c.description, state: 'draft', activitySettings: c.activitySettings } };
    return send(res, 201, connections[c.id].connection);
  }
  if (!conn) return notFound();
  if (!sub && req.method === 'GET') return send(res, 200, conn.connection);
  if (!sub && req.method === 'DELETE') { delete connections[id]; res.writeHead(204); return res.end(); }
  if (sub === 'schema' && req.method === 'GET') return conn.schema ? send(res, 200, conn.schema) : send(res, 404, { error: { code: 'NotFound', message: 'The schema is not registered.' } });
  if (sub === 'schema' && req.method === 'PATCH') {
    const schema = JSON.parse(body || '{}');
    const bad = (schema.properties || []).find((p) => !/^[a-zA-Z0-9]{1,32}$/.test(p.name || '') || !types.includes((p.type || '').toLowerCase()));
    if (bad) return send(res, 400, { error: { code: 'InvalidRequest', message: `Property '${bad.name}' has an invalid name or type '${bad.type}'.` } });
    const op = String(Object.keys(operations).length + 1);
    operations[op] = { connection: id, schema, readyAt: Date.now() + data.schemaProvisionSeconds * 1000 };
    res.writeHead(202, { Location: `https://${url.host}/v1.0/external/connections/${id}/operations/${op}` });
    return res.end();
  }
  if (sub === 'items' && opId) return item(req, res, conn, opId, body);
  if (sub === 'operations' && req.method === 'GET' && operations[opId]) {
    const o = operations[opId], done = Date.now() >= o.readyAt;
    if (done) { conn.schema = o.schema; conn.connection.state = 'ready'; }
    return send(res, 200, { id: opId, status: done ? 'completed' : 'inprogress' });
  }
  send(res, 400, { error: { code: 'BadRequest', message: 'Unsupported request.' } });
}

// An external item: acl entries of a known type and access, content, and properties the registered
// schema defines (an "@odata.type" annotation goes with its property).
const aclTypes = ['user', 'group', 'everyone', 'everyoneexceptguests', 'externalgroup'];
function item(req, res, conn, itemId, body) {
  conn.items = conn.items || {};
  const missing = () => send(res, 404, { error: { code: 'NotFound', message: `Item '${itemId}' was not found.` } });
  if (req.method === 'GET') return conn.items[itemId] ? send(res, 200, conn.items[itemId]) : missing();
  if (req.method === 'DELETE') { if (!conn.items[itemId]) return missing(); delete conn.items[itemId]; res.writeHead(204); return res.end(); }
  if (req.method !== 'PUT') return send(res, 400, { error: { code: 'BadRequest', message: 'Unsupported request.' } });
  let it;
  try { it = JSON.parse(body || '{}'); } catch (e) { return send(res, 400, { error: { code: 'BadRequest', message: 'Invalid JSON body.' } }); }
  const badAcl = (it.acl || []).find((a) => !aclTypes.includes(String(a.type).toLowerCase()) || !['grant', 'deny'].includes(a.accessType) || !a.value);
  if (!Array.isArray(it.acl) || !it.acl.length || badAcl) return send(res, 400, { error: { code: 'InvalidRequest', message: `The item's acl is missing or holds an invalid entry${badAcl ? ` (type '${badAcl.type}', value '${badAcl.value}')` : ''}.` } });
  const known = conn.schema ? conn.schema.properties.map((p) => p.name.toLowerCase()) : null;
  const unknown = Object.keys(it.properties || {}).map((k) => k.split('@')[0]).find((k) => known && !known.includes(k.toLowerCase()));
  if (unknown) return send(res, 400, { error: { code: 'InvalidRequest', message: `Property '${unknown}' is not defined in the schema.` } });
  conn.items[itemId] = { id: itemId, acl: it.acl, content: it.content, properties: it.properties || {} };
  send(res, 200, conn.items[itemId]);
}

https.createServer({ key: fs.readFileSync(path.join(state, 'tls-key.pem')), cert: fs.readFileSync(path.join(state, 'tls.pem')) }, (req, res) => {
  const url = new URL(req.url, `https://${req.headers.host}`);
  const parts = url.pathname.split('/').filter((x) => x).map(decodeURIComponent);
  const problem = tokenProblem(req);
  if (problem) return send(res, 401, { error: { code: 'InvalidAuthenticationToken', message: problem } });
  if (parts[0] === 'v1.0' && parts[1] === 'external' && parts[2] === 'connections') {
    let body = '';
    req.on('data', (c) => (body += c));
    return req.on('end', () => external(req, res, url, parts, body));
  }
  if (req.method !== 'GET' || parts[0] !== 'v1.0') return send(res, 400, { error: { code: 'BadRequest', message: 'Unsupported request.' } });
  if (parts.length === 2 && parts[1] === '$metadata') return metadata(res);
  if (parts.length === 2 && parts[1] === 'users') return page(res, url, data.users, 'users');
  if (parts.length === 2 && parts[1] === 'groups') return page(res, url, data.groups, 'groups');
  if (parts.length === 4 && parts[1] === 'groups' && parts[3] === 'members') {
    const group = data.groups.find((g) => g.id === parts[2]);
    if (!group) return send(res, 404, { error: { code: 'Request_ResourceNotFound', message: `Resource '${parts[2]}' does not exist or one of its queried reference-property objects are not present.` } });
    const members = group.members.map((id) => data.users.find((u) => u.id === id) || data.groups.find((g) => g.id === id)).filter((m) => m);
    return page(res, url, members, 'directoryObjects');
  }
  const object = parts.length >= 3 && (parts[1] === 'users'
    ? data.users.find((u) => u.id === parts[2] || u.userPrincipalName.toLowerCase() === parts[2].toLowerCase())
    : parts[1] === 'groups' ? data.groups.find((g) => g.id === parts[2]) : null);
  if (parts.length >= 3 && !object) return send(res, 404, { error: { code: 'Request_ResourceNotFound', message: `Resource '${parts[2]}' does not exist or one of its queried reference-property objects are not present.` } });
  if (parts.length === 3) return send(res, 200, pick(url, object, { '@odata.context': `https://${url.host}/v1.0/$metadata#${parts[1]}/$entity` }));
  if (parts.length === 4 && parts[3] === 'transitiveMemberOf') return page(res, url, transitiveMemberOf(object.id), 'directoryObjects');
  send(res, 404, { error: { code: 'Request_ResourceNotFound', message: `Resource not found for the segment '${parts[1]}'.` } });
}).listen(port, '127.0.0.1');
