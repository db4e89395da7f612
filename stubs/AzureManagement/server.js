// Stand-in for the Azure Resource Manager endpoint, for local runs only. Serves the three reads
// RallaRen.Connectors.AzureBlob makes: a storage account's properties (its blob endpoint), the role
// assignments that apply at a scope (the scope itself and every parent scope) and a role
// definition's permissions, all from data.json. Requests need a bearer token whose audience is the
// management resource. Usage: node server.js <port> <state dir holding tls.pem, tls-key.pem>
const https = require('https'), fs = require('fs'), path = require('path');
const [port, state] = [Number(process.argv[2] || 8442), process.argv[3] || '.'];
const data = JSON.parse(fs.readFileSync(path.join(__dirname, 'data.json'), 'utf8'));
const lower = (s) => s.toLowerCase().replace(/\/+$/, '');

function send(res, status, body) {
  res.writeHead(status, { 'Content-Type': 'application/json' });
  res.end(JSON.stringify(body));
}

function tokenProblem(req) {
  const m = /^Bearer (.+)$/.exec(req.headers.authorization || '');
  if (!m) return 'Authentication failed. The Authorization header is missing.';
  try {
    const claims = JSON.parse(Buffer.from(m[1].split('.')[1].replace(/-/g, '+').replace(/_/g, '/'), 'base64'));
    if (lower(claims.aud) !== lower(data.audience)) return 'The access token has an invalid audience.';
    if (claims.exp * 1000 < Date.now()) return 'The access token expiry has passed.';
  } catch (e) { return 'The access token is not valid.'; }
  return null;
}

https.createServer({ key: fs.readFileSync(path.join(state, 'tls-key.pem')), cert: fs.readFileSync(path.join(state, 'tls.pem')) }, (req, res) => {
  const url = new URL(req.url.replace(/^\/+/, '/'), 'https://localhost');
  const resourcePath = url.pathname.replace(/\/+/g, '/').replace(/\/+$/, '');
  if (req.method !== 'GET') return send(res, 405, { error: { code: 'MethodNotAllowed' } });
  const problem = tokenProblem(req);
  if (problem) return send(res, 401, { error: { code: 'InvalidAuthenticationToken', message: problem } });

  const assignments = /^(.*)\/providers\/Microsoft\.Authorization\/roleAssignments$/i.exec(resourcePath);
  if (assignments) {
    const scope = lower(assignments[1]);
    const value = data.roleAssignments
      .filter((a) => scope === lower(a.scope) || scope.startsWith(lower(a.scope) + '/'))
      .map((a) => ({ id: `${a.scope}/providers/Microsoft.Authorization/roleAssignments/${a.name}`, name: a.name, properties: { principalId: a.principalId, roleDefinitionId: a.roleDefinitionId, scope: a.scope } }));
    return send(res, 200, { value });
  }
  const role = data.roleDefinitions.find((r) => lower(r.id) === lower(resourcePath));
  if (role) return send(res, 200, { id: role.id, properties: { roleName: role.roleName, permissions: [{ actions: role.actions, notActions: [] }] } });
  const account = data.storageAccounts.find((a) => lower(a.id) === lower(resourcePath));
  if (account) return send(res, 200, { id: account.id, name: account.id.split('/').pop(), properties: { primaryEndpoints: { blob: account.blobEndpoint } } });
  send(res, 404, { error: { code: 'ResourceNotFound', message: `The resource '${resourcePath}' was not found.` } });
}).listen(port, '127.0.0.1');
