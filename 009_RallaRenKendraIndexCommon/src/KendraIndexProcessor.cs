using Amazon.Kendra;
using Amazon.Kendra.Model;
using RallaRen.KendraIndexCommon.Model;
using DorbeRex.Search.Logging;
using System;
using System.Collections.Generic;
using System.Linq;

namespace RallaRen.KendraIndexCommon
{
    /// <summary>
    /// One Kendra index (found by name) and one custom data source in it (found or created by name):
    /// schema, data source and the queued documents, posted in batches of ten.
    /// </summary>
    public class KendraIndexProcessor
    {
        private const int BatchSize = 10;
        private const int MaxTextBuffer = 5 * 1024 * 1024;
        private static readonly ILogger _logger = LogManager.GetLogger(typeof(KendraIndexProcessor));
        private readonly AmazonKendraClient _client;
        private readonly string _roleArn, _indexName, _dataSourceName;
        private readonly bool _traceDocuments;
        private readonly List<KendraDocument> _queue = new List<KendraDocument>();
        private string _indexId, _dataSourceId;

        /// <param name="traceDocuments">Log every posted document id.</param>
        public KendraIndexProcessor(AmazonKendraClient client, string roleArn, string indexName, string dataSourceName, bool traceDocuments)
        {
            _client = client;
            _roleArn = roleArn;
            _indexName = indexName;
            _dataSourceName = dataSourceName;
            _traceDocuments = traceDocuments;
        }

        private string IndexId => _indexId ?? (_indexId = _client.ListIndices(new ListIndicesRequest { MaxResults = 100 }).IndexConfigurationSummaryItems.FirstOrDefault(i => i.Name == _indexName)?.Id);

        private string DataSourceId => _dataSourceId ?? (_dataSourceId = IndexId == null ? null : _client.ListDataSources(new ListDataSourcesRequest { IndexId = IndexId, MaxResults = 100 }).SummaryItems.FirstOrDefault(d => d.Name == _dataSourceName)?.Id);

        public bool IndexExists() => IndexId != null;

        public bool DataSourceExists() => DataSourceId != null;

        public void CreateDataSource()
        {
            _dataSourceId = _client.CreateDataSource(new CreateDataSourceRequest { IndexId = IndexId, Name = _dataSourceName, Type = "CUSTOM", RoleArn = string.IsNullOrEmpty(_roleArn) ? null : _roleArn }).Id;
            _logger.Debug("[CreateDataSource] Data source {0} created with id {1}", _dataSourceName, _dataSourceId);
        }

        /// <summary>Deletes the data source with its documents; nothing happens when there is none.</summary>
        public void DeleteDataSource()
        {
            if (DataSourceId == null)
                return;
            _client.DeleteDataSource(new DeleteDataSourceRequest { Id = DataSourceId, IndexId = IndexId });
            _dataSourceId = null;
        }

        public KendraSchema Schema
        {
            get
            {
                var index = _client.DescribeIndex(new DescribeIndexRequest { Id = IndexId });
                var schema = new KendraSchema
                {
                    IndexId = index.Id,
                    Name = index.Name,
                    DocCount = index.IndexStatistics?.TextDocumentStatistics?.IndexedTextDocumentsCount ?? 0,
                    FaqCount = index.IndexStatistics?.FaqStatistics?.IndexedQuestionAnswersCount ?? 0
                };
                foreach (var configuration in index.DocumentMetadataConfigurations)
                {
                    schema.Fields[configuration.Name] = new KendraMetadata
                    {
                        Type = (MetaDataType)Enum.Parse(typeof(MetaDataType), configuration.Type.ToString()),
                        Search = new MetaDataSearch { Displayable = configuration.Search?.Displayable ?? false, Facetable = configuration.Search?.Facetable ?? false, Searchable = configuration.Search?.Searchable ?? false, Sortable = configuration.Search?.Sortable ?? false }
                    };
                }
                return schema;
            }
        }

        /// <summary>Adds or changes the given fields of the index schema.</summary>
        public void UpdateIndexSchema(KendraSchema schema)
        {
            _client.UpdateIndex(new UpdateIndexRequest
            {
                Id = IndexId,
                DocumentMetadataConfigurationUpdates = schema.Fields.Select(f => new DocumentMetadataConfiguration
                {
                    Name = f.Key,
                    Type = f.Value.Type.ToString(),
                    Search = new Search { Displayable = f.Value.Search.Displayable, Facetable = f.Value.Search.Facetable, Searchable = f.Value.Search.Searchable, Sortable = f.Value.Search.Sortable }
                }).ToList()
            });
        }

        public void StopSynchronizing() => SyncJob(() => _client.StopDataSourceSyncJob(new StopDataSourceSyncJobRequest { Id = DataSourceId, IndexId = IndexId }), "StopSynchronizing");

        public void StartSynchronizing() => SyncJob(() => _client.StartDataSourceSyncJob(new StartDataSourceSyncJobRequest { Id = DataSourceId, IndexId = IndexId }), "StartSynchronizing");

        /// <summary>A sync job the service refuses (none running, none for this data source) is only logged.</summary>
        private void SyncJob(Action call, string name)
        {
            if (DataSourceId == null)
                return;
            try { call(); }
            catch (AmazonKendraException ex) { _logger.Warn("[{0}] {1}: {2}", name, ex.ErrorCode, ex.Message); }
        }

        public void AddItem(KendraDocument document) => _queue.Add(document);

        /// <summary>
        /// Sends the queued documents (puts and deletes, ten a call) and empties the queue. Status 0
        /// is success; a document the service refuses gets 400 and its error, every document of a
        /// failed call that call's status and error.
        /// </summary>
        public PostStatus Post()
        {
            var watch = System.Diagnostics.Stopwatch.StartNew();
            var status = new PostStatus();
            foreach (var batch in _queue.Where(d => d.Action == KendraAction.Update).GroupBy(BatchSize))
                Send(status, batch.ToList(), docs =>
                {
                    var response = _client.BatchPutDocument(new BatchPutDocumentRequest { IndexId = IndexId, RoleArn = string.IsNullOrEmpty(_roleArn) ? null : _roleArn, Documents = docs.Select(ToDocument).ToList() });
                    return response.FailedDocuments.Select(f => (f.Id, f.ErrorCode, f.ErrorMessage));
                });
            foreach (var batch in _queue.Where(d => d.Action == KendraAction.Delete).GroupBy(BatchSize))
                Send(status, batch.ToList(), docs =>
                {
                    var response = _client.BatchDeleteDocument(new BatchDeleteDocumentRequest { IndexId = IndexId, DocumentIdList = docs.Select(d => d.DocumentId).ToList() });
                    return response.FailedDocuments.Select(f => (f.Id, f.ErrorCode, f.ErrorMessage));
                });
            _queue.Clear();
            status.TotalEllapsedTime = watch.ElapsedMilliseconds;
            return status;
        }

        private void Send(PostStatus status, List<KendraDocument> docs, Func<List<KendraDocument>, IEnumerable<(string Id, string ErrorCode, string Message)>> call)
        {
            foreach (var doc in docs)
            {
                status.Ids[doc.DocumentId] = new PostInfo { Id = doc.DocumentId };
                if (_traceDocuments)
                    _logger.Debug("[Post] {0} {1}", doc.Action, doc.DocumentId);
            }
            try
            {
                foreach (var failed in call(docs).ToList())
                    status.Ids[failed.Id] = new PostInfo { Id = failed.Id, Status = 400, ErrorCode = failed.ErrorCode, Message = failed.Message };
            }
            catch (Amazon.Runtime.AmazonServiceException ex)
            {
                _logger.Error("[Post] Posting to Kendra failed", ex);
                foreach (var doc in docs)
                    status.Ids[doc.DocumentId] = new PostInfo { Id = doc.DocumentId, Status = ex.StatusCode == 0 ? 500 : (int)ex.StatusCode, ErrorCode = ex.ErrorCode, Message = ex.Message };
            }
        }

        private Document ToDocument(KendraDocument doc)
        {
            var document = new Document
            {
                Id = doc.DocumentId,
                Title = doc.DocumentTitle,
                ContentType = ContentTypeOf(doc.FileType),
                Blob = KendraUtil.GenerateDocumentBinary(doc, MaxTextBuffer, _logger)
            };
            if (DataSourceId != null)
                document.Attributes.Add(new DocumentAttribute { Key = "_data_source_id", Value = new DocumentAttributeValue { StringValue = DataSourceId } });
            foreach (var field in doc.Fields)
                document.Attributes.Add(new DocumentAttribute { Key = field.Name, Value = ValueOf(field) });
            foreach (var acl in doc.ACLS)
                document.AccessControlList.Add(new Principal { Name = acl.Name, Type = "GROUP", Access = acl.Access.ToString() });
            return document;
        }

        private static DocumentAttributeValue ValueOf(KendraField field)
        {
            switch (field.MetaDataType)
            {
                case MetaDataType.STRING_LIST_VALUE: return new DocumentAttributeValue { StringListValue = ((IEnumerable<string>)field.ObjectValue).ToList() };
                case MetaDataType.LONG_VALUE: return new DocumentAttributeValue { LongValue = Convert.ToInt64(field.ObjectValue) };
                case MetaDataType.DATE_VALUE: return new DocumentAttributeValue { DateValue = Convert.ToDateTime(field.ObjectValue) };
                default: return new DocumentAttributeValue { StringValue = Convert.ToString(field.ObjectValue) };
            }
        }

        /// <summary>The body is sent as text; HTML stays HTML.</summary>
        private static string ContentTypeOf(string fileType)
        {
            var type = (fileType ?? "").TrimStart('.').ToLowerInvariant();
            return type == "html" || type == "htm" ? "HTML" : "PLAIN_TEXT";
        }
    }
}
