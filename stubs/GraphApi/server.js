// Stand-in for Microsoft Graph v1.0, for local runs only. Serves the directory reads
// RallaRen.Connectors.AzureBlob makes through Microsoft.Graph: users, groups and a group's direct
// members, from data.json, honouring $select, $top and paging by @odata.nextLink. Requests need a
// bearer token whose audience is Graph. Usage: node server.js <port> <state dir holding tls.pem, tls-key.pem>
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
    if (claims.aud.replace(/\/$/, '') !== data.audience) return 'Invalid audience.';
    if (claims.exp * 1000 < Date.now()) return 'Access token has expired.';
  } catch (e) { return 'Invalid JWT token.'; }
  return null;
}

function page(res, url, items, type) {
  const top = Number(url.searchParams.get('$top') || 100), skip = Number(url.searchParams.get('$skiptoken') || 0);
  const select = (url.searchParams.get('$select') || '').split(',').filter((x) => x);
  const value = items.slice(skip, skip + top).map((item) => {
    const out = { '@odata.type': `#microsoft.graph.${item.userPrincipalName ? 'user' : 'group'}` };
    for (const [k, v] of Object.entries(item)) if (k !== 'members' && (!select.length || select.includes(k) || k === 'id')) out[k] = v;
    return out;
  });
  const body = { '@odata.context': `https://${url.host}/v1.0/$metadata#${type}`, value };
  if (skip + top < items.length) {
    const next = new URL(url.href);
    next.searchParams.set('$skiptoken', String(skip + top));
    body['@odata.nextLink'] = next.href;
  }
  send(res, 200, body);
}

https.createServer({ key: fs.readFileSync(path.join(state, 'tls-key.pem')), cert: fs.readFileSync(path.join(state, 'tls.pem')) }, (req, res) => {
  const url = new URL(req.url, `https://${req.headers.host}`);
  const parts = url.pathname.split('/').filter((x) => x);
  const problem = tokenProblem(req);
  if (problem) return send(res, 401, { error: { code: 'InvalidAuthenticationToken', message: problem } });
  if (req.method !== 'GET' || parts[0] !== 'v1.0') return send(res, 400, { error: { code: 'BadRequest', message: 'Unsupported request.' } });
  if (parts.length === 2 && parts[1] === 'users') return page(res, url, data.users, 'users');
  if (parts.length === 2 && parts[1] === 'groups') return page(res, url, data.groups, 'groups');
  if (parts.length === 4 && parts[1] === 'groups' && parts[3] === 'members') {
    const group = data.groups.find((g) => g.id === parts[2]);
    if (!group) return send(res, 404, { error: { code: 'Request_ResourceNotFound', message: `Resource '${parts[2]}' does not exist or one of its queried reference-property objects are not present.` } });
    const members = group.members.map((id) => data.users.find((u) => u.id === id) || data.groups.find((g) => g.id === id)).filter((m) => m);
    return page(res, url, members, 'directoryObjects');
  }
  send(res, 404, { error: { code: 'Request_ResourceNotFound', message: `Resource not found for the segment '${parts[1]}'.` } });
}).listen(port, '127.0.0.1');
