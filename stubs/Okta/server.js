// Stand-in for the Okta management API (/api/v1), for local runs only: plain HTTP on 127.0.0.1.
// Serves the reads RallaRen.Search.Security's Okta directory makes: a user by id or login, users
// by filter (`<attribute> eq "<value>"`), all users, a user's groups, a group by id, groups by
// name prefix (q), all groups and a group's users, from data.json. Requests need the header
// `Authorization: SSWS <token of data.json>`. Lists are cut to maxPageSize and continue through a
// `link: <url with after=<last id>>; rel="next"` header. Usage: node server.js [port, default 8445]
const http = require('http'), fs = require('fs'), path = require('path');
const port = Number(process.argv[2] || 8445);
const data = JSON.parse(fs.readFileSync(path.join(__dirname, 'data.json'), 'utf8'));
const userFields = (u) => ({ id: u.id, status: u.status, profile: u.profile });
const groupFields = (g) => ({ id: g.id, profile: g.profile });
const same = (a, b) => String(a).toLowerCase() === String(b).toLowerCase();

function send(res, status, body, headers) {
  res.writeHead(status, Object.assign({ 'Content-Type': 'application/json' }, headers));
  res.end(JSON.stringify(body));
}

function error(res, status, code, summary) {
  send(res, status, { errorCode: code, errorSummary: summary, errorLink: code, errorId: 'oae' + Date.now(), errorCauses: [] });
}

// One page after the cursor `after` (an id), at most limit and maxPageSize items; the link header
// (lower-case name, next link only) carries the cursor of the following page.
function page(res, url, items) {
  const limit = Math.min(Number(url.searchParams.get('limit')) || data.maxPageSize, data.maxPageSize);
  const after = url.searchParams.get('after');
  const start = after ? items.findIndex((i) => i.id === after) + 1 : 0;
  const value = items.slice(start, start + limit);
  const headers = {};
  if (start + limit < items.length) {
    const next = new URL(url.href);
    next.searchParams.set('after', value[value.length - 1].id);
    headers.link = `<${next.href}>; rel="next"`;
  }
  send(res, 200, value, headers);
}

// The filter expressions the directory sends: one `<attribute> eq "<value>"`, attribute id,
// status or profile.<name>.
function filterUsers(res, url, filter) {
  const m = /^(id|status|profile\.(\w+)) eq "([^"]*)"$/.exec(filter.trim());
  if (!m) return error(res, 400, 'E0000031', `Invalid search criteria. filter: ${filter}`);
  const value = (u) => (m[2] ? (u.profile[m[2]] === undefined ? null : u.profile[m[2]]) : u[m[1]]);
  page(res, url, data.users.filter((u) => value(u) !== null && (m[1] === 'id' ? value(u) === m[3] : same(value(u), m[3]))).map(userFields));
}

http.createServer((req, res) => {
  const url = new URL(req.url, `http://${req.headers.host}`);
  const parts = url.pathname.split('/').filter((x) => x).map(decodeURIComponent);
  if (req.headers.authorization !== `SSWS ${data.token}`) return error(res, 401, 'E0000011', 'Invalid token provided');
  if (req.method !== 'GET' || parts[0] !== 'api' || parts[1] !== 'v1') return error(res, 405, 'E0000022', 'The endpoint does not support the provided HTTP method');
  const [kind, id, sub] = parts.slice(2);
  if (kind === 'users' && id === undefined) {
    const filter = url.searchParams.get('filter');
    return filter ? filterUsers(res, url, filter) : page(res, url, data.users.map(userFields));
  }
  if (kind === 'users') {
    const user = data.users.find((u) => u.id === id || same(u.profile.login, id));
    if (!user) return error(res, 404, 'E0000007', `Not found: Resource not found: ${id} (User)`);
    if (sub === undefined) return send(res, 200, userFields(user));
    if (sub === 'groups') return page(res, url, data.groups.filter((g) => g.users.includes(user.id)).map(groupFields));
  }
  if (kind === 'groups' && id === undefined) {
    const q = url.searchParams.get('q');
    return page(res, url, data.groups.filter((g) => q === null || g.profile.name.toLowerCase().startsWith(q.toLowerCase())).map(groupFields));
  }
  if (kind === 'groups') {
    const group = data.groups.find((g) => g.id === id);
    if (!group) return error(res, 404, 'E0000007', `Not found: Resource not found: ${id} (UserGroup)`);
    if (sub === undefined) return send(res, 200, groupFields(group));
    if (sub === 'users') return page(res, url, group.users.map((u) => userFields(data.users.find((x) => x.id === u))));
  }
  error(res, 404, 'E0000022', `Not found: Resource not found: ${url.pathname}`);
}).listen(port, '127.0.0.1');
