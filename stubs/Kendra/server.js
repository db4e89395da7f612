// Stand-in for the Amazon Kendra service (JSON 1.1 protocol, POST / with X-Amz-Target
// AWSKendraFrontendService.<Operation>), for local runs only. Answers the calls the Kendra client
// stand-in (stubs/AWSSDK.Kendra) makes for RallaRen.KendraIndexCommon: ListIndices, DescribeIndex,
// UpdateIndex, ListDataSources, CreateDataSource, DeleteDataSource, Start/StopDataSourceSyncJob
// (refused for custom data sources, as Kendra does), BatchPutDocument and BatchDeleteDocument. The
// indexes come from data.json (Kendra indexes are made by hand); data sources, schema fields and
// documents are held in memory. Every request needs a well-formed SigV4 Authorization header and
// X-Amz-Date (400 otherwise), an access key of data.json's accessKeys and the SigV4 signature of
// the request with that key's secret (403 otherwise). Errors have the service's shape:
// {"__type","message"}, status 400 unless said.
// Usage: node server.js <port>
const http = require('http'), fs = require('fs'), path = require('path'), crypto = require('crypto');
const port = Number(process.argv[2] || 8451);
const data = JSON.parse(fs.readFileSync(path.join(__dirname, 'data.json'), 'utf8'));
const types = ['STRING_VALUE', 'STRING_LIST_VALUE', 'LONG_VALUE', 'DATE_VALUE'];
const reserved = { _authors: 'STRING_LIST_VALUE', _category: 'STRING_VALUE', _created_at: 'DATE_VALUE', _data_source_id: 'STRING_VALUE', _document_title: 'STRING_VALUE', _file_type: 'STRING_VALUE', _language_code: 'STRING_VALUE', _last_updated_at: 'DATE_VALUE', _source_uri: 'STRING_VALUE' };
const indices = {};
data.indices.forEach((i) => { indices[i.Id] = { Id: i.Id, Name: i.Name, fields: Object.entries(reserved).map(([Name, Type]) => ({ Name, Type, Search: { Displayable: true, Facetable: false, Searchable: false, Sortable: false } })), sources: {}, docs: {} }; });

class Fault { constructor(type, message) { this.type = type; this.message = message; } }
const index = (id) => indices[id] || (() => { throw new Fault('ResourceNotFoundException', `Index ${id} does not exist.`); })();
const source = (ix, id) => ix.sources[id] || (() => { throw new Fault('ResourceNotFoundException', `Data source ${id} does not exist in index ${ix.Id}.`); })();
const valueType = (v) => (v.StringListValue ? 'STRING_LIST_VALUE' : v.LongValue !== undefined ? 'LONG_VALUE' : v.DateValue !== undefined ? 'DATE_VALUE' : 'STRING_VALUE');

const operations = {
  ListIndices: () => ({ IndexConfigurationSummaryItems: Object.values(indices).map((i) => ({ Id: i.Id, Name: i.Name, Status: 'ACTIVE', Edition: 'DEVELOPER_EDITION' })) }),
  DescribeIndex: (r) => {
    const ix = index(r.Id);
    return { Id: ix.Id, Name: ix.Name, Status: 'ACTIVE', DocumentMetadataConfigurations: ix.fields, IndexStatistics: { FaqStatistics: { IndexedQuestionAnswersCount: 0 }, TextDocumentStatistics: { IndexedTextDocumentsCount: Object.keys(ix.docs).length, IndexedTextBytes: 0 } } };
  },
  UpdateIndex: (r) => {
    const ix = index(r.Id);
    for (const f of r.DocumentMetadataConfigurationUpdates || []) {
      if (!/^[a-zA-Z0-9_][a-zA-Z0-9_-]*$/.test(f.Name || '') || f.Name.length > 30) throw new Fault('ValidationException', `Invalid field name '${f.Name}'.`);
      if (!types.includes(f.Type)) throw new Fault('ValidationException', `Invalid type '${f.Type}' for field ${f.Name}.`);
      if (f.Search && f.Search.Searchable && !f.Type.startsWith('STRING')) throw new Fault('ValidationException', `Field ${f.Name} of type ${f.Type} cannot be searchable.`);
      const old = ix.fields.find((x) => x.Name === f.Name);
      if (old && old.Type !== f.Type) throw new Fault('ValidationException', `The type of field ${f.Name} cannot be changed from ${old.Type} to ${f.Type}.`);
      if (old) old.Search = f.Search; else ix.fields.push({ Name: f.Name, Type: f.Type, Search: f.Search });
    }
    return {};
  },
  ListDataSources: (r) => ({ SummaryItems: Object.values(index(r.IndexId).sources).map((s) => ({ Id: s.Id, Name: s.Name, Type: s.Type, Status: 'ACTIVE' })) }),
  CreateDataSource: (r) => {
    const ix = index(r.IndexId);
    if (!/^[a-zA-Z0-9][a-zA-Z0-9_-]{0,999}$/.test(r.Name || '')) throw new Fault('ValidationException', `Invalid data source name '${r.Name}'.`);
    if (r.Type !== 'CUSTOM' && !r.RoleArn) throw new Fault('ValidationException', 'A RoleArn is required for this data source type.');
    if (Object.values(ix.sources).some((s) => s.Name === r.Name)) throw new Fault('ConflictException', `A data source named ${r.Name} already exists.`);
    const Id = crypto.randomUUID();
    ix.sources[Id] = { Id, Name: r.Name, Type: r.Type };
    return { Id };
  },
  DeleteDataSource: (r) => {
    const ix = index(r.IndexId), s = source(ix, r.Id);
    delete ix.sources[s.Id];
    for (const [id, d] of Object.entries(ix.docs)) if (d.dataSource === s.Id) delete ix.docs[id];
    return {};
  },
  StartDataSourceSyncJob: (r) => { if (source(index(r.IndexId), r.Id).Type === 'CUSTOM') throw new Fault('ValidationException', 'Sync jobs cannot be run for a CUSTOM data source.'); return { ExecutionId: crypto.randomUUID() }; },
  StopDataSourceSyncJob: (r) => { if (source(index(r.IndexId), r.Id).Type === 'CUSTOM') throw new Fault('ValidationException', 'Sync jobs cannot be run for a CUSTOM data source.'); return {}; },
  BatchPutDocument: (r) => {
    const ix = index(r.IndexId), docs = r.Documents || [];
    if (!docs.length || docs.length > 10) throw new Fault('ValidationException', 'Documents must hold 1 to 10 documents.');
    const FailedDocuments = [];
    for (const d of docs) {
      const failed = (ErrorCode, ErrorMessage) => FailedDocuments.push({ Id: d.Id, ErrorCode, ErrorMessage });
      if (!d.Id || d.Id.length > 1373) { failed('InvalidRequest', 'The document id is missing or longer than 1373 characters.'); continue; }
      const attrs = d.Attributes || [], bad = attrs.find((a) => { const f = ix.fields.find((x) => x.Name === a.Key); return !f || f.Type !== valueType(a.Value || {}); });
      if (bad) { failed('InvalidRequest', `Attribute ${bad.Key} is not defined in the index or its value is not of the field's type.`); continue; }
      const badAcl = (d.AccessControlList || []).find((p) => !['USER', 'GROUP'].includes(p.Type) || !['ALLOW', 'DENY'].includes(p.Access) || !p.Name);
      if (badAcl) { failed('InvalidRequest', `Invalid principal '${badAcl.Name}' (${badAcl.Type}, ${badAcl.Access}).`); continue; }
      const ds = (attrs.find((a) => a.Key === '_data_source_id') || { Value: {} }).Value.StringValue;
      if (ds && !ix.sources[ds]) { failed('InvalidRequest', `Data source ${ds} does not exist.`); continue; }
      ix.docs[d.Id] = { document: d, dataSource: ds, text: Buffer.from(d.Blob || '', 'base64').toString('utf8') };
    }
    return { FailedDocuments };
  },
  BatchDeleteDocument: (r) => {
    const ix = index(r.IndexId), ids = r.DocumentIdList || [];
    if (!ids.length || ids.length > 10) throw new Fault('ValidationException', 'DocumentIdList must hold 1 to 10 ids.');
    ids.forEach((id) => delete ix.docs[id]);
    return { FailedDocuments: [] };
  }
};

const { sigV4 } = require('../SigV4/sigv4.js');

function send(res, status, body) {
  res.writeHead(status, { 'Content-Type': 'application/x-amz-json-1.1', 'x-amzn-RequestId': crypto.randomUUID() });
  res.end(JSON.stringify(body));
}

http.createServer((req, res) => {
  let body = '';
  req.on('data', (c) => (body += c));
  req.on('end', () => {
    const auth = req.headers.authorization || '';
    if (!auth) return send(res, 400, { __type: 'MissingAuthenticationTokenException', message: 'Missing Authentication Token' });
    const m = /^AWS4-HMAC-SHA256 Credential=([A-Za-z0-9]+)\/(\d{8}\/[a-z0-9-]+\/kendra\/aws4_request), ?SignedHeaders=([a-z0-9;-]+), ?Signature=([0-9a-f]{64})$/.exec(auth);
    if (!m || !/^\d{8}T\d{6}Z$/.test(req.headers['x-amz-date'] || ''))
      return send(res, 400, { __type: 'IncompleteSignatureException', message: 'The Authorization header or X-Amz-Date is not a well-formed Signature Version 4 signature.' });
    const key = data.accessKeys.find((k) => k.accessKey === m[1]);
    if (!key) return send(res, 403, { __type: 'UnrecognizedClientException', message: 'The security token included in the request is invalid.' });
    if (sigV4(req, body, m[2], m[3], key.secretKey) !== m[4])
      return send(res, 403, { __type: 'InvalidSignatureException', message: 'The request signature we calculated does not match the signature you provided. Check your AWS Secret Access Key and signing method. Consult the service documentation for details.' });
    const [prefix, op] = String(req.headers['x-amz-target'] || '').split('.');
    if (req.method !== 'POST' || prefix !== 'AWSKendraFrontendService' || !operations[op]) return send(res, 400, { __type: 'UnknownOperationException', message: `Unknown operation ${op}.` });
    try { send(res, 200, operations[op](JSON.parse(body || '{}'))); }
    catch (e) {
      if (e instanceof Fault) return send(res, 400, { __type: e.type, message: e.message });
      send(res, 500, { __type: 'InternalServerException', message: String(e) });
    }
  });
}).listen(port, '127.0.0.1');
