// AWS Signature Version 4, shared by the stand-ins that check a SigV4 login (stubs/Elastic, stubs/Kendra):
// computes the signature a request must carry, to compare with the one in its Authorization header.
const crypto = require('crypto');

const sha256 = (s) => crypto.createHash('sha256').update(s, 'utf8').digest('hex');
const uriEncode = (s) => encodeURIComponent(s).replace(/[!'()*]/g, (c) => '%' + c.charCodeAt(0).toString(16).toUpperCase());
const decode = (s) => { try { return decodeURIComponent(s); } catch (e) { return s; } };
// SigV4 signature of the request: canonical request (path segments encoded once more, query names
// and values encoded and sorted, the signed headers, payload hash), string to sign, and the key
// derived from the secret through the scope's date, region and service.
function sigV4(req, body, scope, signedHeaders, secret) {
  const [path, query = ''] = req.url.split('?');
  const canonicalQuery = query.split('&').filter((p) => p).map((p) => (p.includes('=') ? p : p + '=').split(/=(.*)/s)).map(([k, v]) => uriEncode(decode(k)) + '=' + uriEncode(decode(v))).sort().join('&');
  const headers = signedHeaders.split(';').map((h) => `${h}:${String(req.headers[h] || '').trim().replace(/\s+/g, ' ')}\n`).join('');
  const canonical = [req.method, path.split('/').map(uriEncode).join('/'), canonicalQuery, headers, signedHeaders, req.headers['x-amz-content-sha256'] || sha256(body)].join('\n');
  const key = scope.split('/').reduce((k, part) => crypto.createHmac('sha256', k).update(part).digest(), 'AWS4' + secret);
  return crypto.createHmac('sha256', key).update(['AWS4-HMAC-SHA256', req.headers['x-amz-date'], scope, sha256(canonical)].join('\n')).digest('hex');
}

module.exports = { sigV4 };
