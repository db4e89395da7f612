// Stand-in for the Microsoft Entra ID (Azure AD) login endpoint, for local runs only.
// Serves what RallaRen.Connectors.AzureBlob calls: the tenant's OpenID configuration (Util.GetTenantId),
// and, for MSAL under Azure.Identity's ClientCertificateCredential, instance discovery and the
// client-credentials token endpoint. The client assertion is checked against the certificate
// registered for the application in data.json; an application registered with a secret instead
// (the Azure AD security directories of 021, through MSAL's client secret) must send that
// client_secret. The access token names the requested resource as its audience. Usage: node server.js <port> <state dir holding tls.pem, tls-key.pem, certificates>
const https = require('https'), fs = require('fs'), path = require('path'), crypto = require('crypto');
const [port, state] = [Number(process.argv[2] || 8441), process.argv[3] || '.'];
const data = JSON.parse(fs.readFileSync(path.join(__dirname, 'data.json'), 'utf8'));
const secret = crypto.randomBytes(32);
const b64url = (b) => Buffer.from(b).toString('base64').replace(/=+$/, '').replace(/\+/g, '-').replace(/\//g, '_');
const fromB64url = (s) => Buffer.from(s.replace(/-/g, '+').replace(/_/g, '/'), 'base64');
const tenantOf = (t) => data.tenants.find((x) => x.name.toLowerCase() === (t || '').toLowerCase() || x.id === t);

function send(res, status, body) {
  res.writeHead(status, { 'Content-Type': 'application/json' });
  res.end(JSON.stringify(body));
}

function checkAssertion(app, assertion, tokenEndpoint) {
  const [h, p, s] = (assertion || '').split('.');
  if (!s) return 'client_assertion is not a signed JWT';
  const header = JSON.parse(fromB64url(h)), claims = JSON.parse(fromB64url(p));
  const cert = new crypto.X509Certificate(fs.readFileSync(path.join(state, app.certificate)));
  const thumbprints = [b64url(crypto.createHash('sha1').update(cert.raw).digest()), b64url(crypto.createHash('sha256').update(cert.raw).digest())];
  if (!thumbprints.includes(header.x5t) && !thumbprints.includes(header['x5t#S256'])) return 'certificate not registered for the application';
  if (!crypto.verify('RSA-SHA256', Buffer.from(h + '.' + p), cert.publicKey, fromB64url(s))) return 'client_assertion signature is invalid';
  if (claims.iss !== app.appId || claims.sub !== app.appId) return 'client_assertion iss/sub must be the client id';
  if (claims.aud !== tokenEndpoint) return 'client_assertion audience must be the token endpoint';
  if (claims.exp * 1000 < Date.now()) return 'client_assertion is expired';
  return null;
}

function issueToken(res, tenant, app, scope) {
  const resource = (scope || '').split(' ')[0].replace(/\/\.default$/, '');
  if (!resource) return send(res, 400, { error: 'invalid_scope', error_description: 'scope is required' });
  const now = Math.floor(Date.now() / 1000), life = data.tokenLifetimeSeconds;
  const claims = { aud: resource, iss: `https://sts.windows.net/${tenant.id}/`, iat: now, nbf: now, exp: now + life, appid: app.appId, tid: tenant.id, oid: app.appId };
  const unsigned = b64url(JSON.stringify({ alg: 'HS256', typ: 'JWT' })) + '.' + b64url(JSON.stringify(claims));
  const token = unsigned + '.' + b64url(crypto.createHmac('sha256', secret).update(unsigned).digest());
  send(res, 200, { token_type: 'Bearer', expires_in: life, ext_expires_in: life, access_token: token });
}

https.createServer({ key: fs.readFileSync(path.join(state, 'tls-key.pem')), cert: fs.readFileSync(path.join(state, 'tls.pem')) }, (req, res) => {
  const base = `https://${req.headers.host}`, url = new URL(req.url, base);
  const parts = url.pathname.split('/').filter((x) => x);
  let body = '';
  req.on('data', (c) => (body += c));
  req.on('end', () => {
    if (parts[0] === 'common' && parts[2] === 'instance') {
      const host = req.headers.host;
      return send(res, 200, { 'api-version': '1.1', tenant_discovery_endpoint: `${base}/common/v2.0/.well-known/openid-configuration`, metadata: [{ preferred_network: host, preferred_cache: host, aliases: [host] }] });
    }
    const tenant = parts[0] === 'common' ? data.tenants[0] : tenantOf(parts[0]);
    if (!tenant) return send(res, 400, { error: 'invalid_tenant', error_description: `Tenant '${parts[0]}' not found.` });
    const rest = parts.slice(1).join('/');
    if (req.method === 'GET' && rest === 'v2.0/.well-known/openid-configuration') {
      const t = `${base}/${tenant.id}`;
      return send(res, 200, { issuer: `${t}/v2.0`, token_endpoint: `${t}/oauth2/v2.0/token`, authorization_endpoint: `${t}/oauth2/v2.0/authorize`, jwks_uri: `${t}/discovery/v2.0/keys`, tenant_region_scope: 'NA' });
    }
    if (req.method === 'POST' && rest === 'oauth2/v2.0/token') {
      const form = new URLSearchParams(body);
      const app = data.applications.find((a) => a.appId === form.get('client_id') && a.tenantId === tenant.id);
      if (!app) return send(res, 400, { error: 'unauthorized_client', error_description: `Application '${form.get('client_id')}' not found in tenant.` });
      if (form.get('grant_type') !== 'client_credentials') return send(res, 400, { error: 'unsupported_grant_type' });
      const problem = app.secret ? (form.get('client_secret') === app.secret ? null : 'Invalid client secret provided.')
        : checkAssertion(app, form.get('client_assertion'), `${base}${url.pathname}`);
      if (problem) return send(res, 401, { error: 'invalid_client', error_description: problem });
      return issueToken(res, tenant, app, form.get('scope'));
    }
    send(res, 404, { error: 'not_found' });
  });
}).listen(port, '127.0.0.1');
