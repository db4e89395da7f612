/*
 * Manages one Elasticsearch index through an IElasticClient built from connection settings. It
 * creates the index when it is missing and stamps version metadata on it, and it rejects an
 * existing index whose metadata version is absent or below 3.0. It sends bulk requests in batches
 * and merges their responses through ElasticSearchInteractionHelper. It finds document IDs by
 * parent ID with from/size paging and removes them in batched delete-by-query calls. Each request
 * targets the index name given at construction.
 */
using DorbeRex.Search.Logging;
using RallaRen.Elasticsearch.Factories;
using RallaRen.Elasticsearch.Interfaces;
using RallaRen.Elasticsearch.Models;
using System.Collections.Generic;
using System;
using System.Linq;
using MoreLinq;
using RallaRen.Elasticsearch.Models.ElasticResponseModels;
using System.Diagnostics;
using SourceFilter = RallaRen.Elasticsearch.Models.SourceFilter;

namespace RallaRen.ElasticSearch.Indexing.Managers
{
    public class ElasticIndexManager
    {
        /// <summary>
        /// The client and index name are set once by InitializeClient and used by every request.
        /// </summary>
        private IElasticClient _client;
        private string _indexName;

        private static readonly ILogger _logger = LogManager.GetLogger(typeof(ElasticIndexManager));

        /// <summary>
        /// Appended to a field name to query its keyword subfield, so parent IDs match as exact
        /// terms; parentId becomes parentId.keyword.
        /// </summary>
        private const string _keywordMarker = "keyword";
        /// <summary>
        /// The only source field requested in ID searches; the IDs returned come from each hit's
        /// Id.
        /// </summary>
        private const string _idPropertyName = "id";

        /// <summary>
        /// Static, so TryCreateIndex runs one call at a time across all instances in the process,
        /// not just per index.
        /// </summary>
        private static object _lock = new Object();

        /// <summary>
        /// Builds connection settings from an address and a timeout in seconds, which defaults to
        /// 30.
        /// </summary>
        public ElasticIndexManager(string elasticServerAddress, string indexName, int targetId, int timeout = 30)
        {
            var _elasticConnectionSettings = new ElasticConnectionSettings
            {
                Address = elasticServerAddress,
                TimeoutInSeconds = timeout
            };

            InitializeClient(indexName, targetId, _elasticConnectionSettings);
        }

        public ElasticIndexManager(string indexName, int targetId, ElasticConnectionSettings elasticConnectionSettings)
        {
            InitializeClient(indexName, targetId, elasticConnectionSettings);
        }

        /// <summary>
        /// targetId is only logged.
        /// </summary>
        private void InitializeClient(string indexName, int targetId, ElasticConnectionSettings elasticConnectionSettings)
        {
            _logger.Info($"Initializing elastic index manager. " +
                         $"Elastic server address: {elasticConnectionSettings.Address}, " +
                         $"Index name: {indexName}, Target ID: {targetId}, Timeout: {elasticConnectionSettings.TimeoutInSeconds} s.");

            _indexName = indexName;

            _client = ElasticClientFactory.GetElasticClient(elasticConnectionSettings);
        }

        /// <summary>
        /// Splits the descriptors into batches of batchSize and sends one bulk call per batch; 250
        /// descriptors with batchSize 100 give three calls of 100, 100 and 50, merged in that
        /// order.
        /// </summary>
        public BulkResponse IndexBulkDocuments(BulkRequest bulkRequest, int batchSize)
        {
            // With nothing to send, returns a valid response whose item lists are left unset,
            // without contacting the server.
            if (bulkRequest == null || bulkRequest.BulkDescriptors == null || !bulkRequest.BulkDescriptors.Any())
            {
                _logger.Warn("[ElasticIndexManager] No bulk descriptors to process.");
                return new BulkResponse { IsValid = true };
            }

            _logger.Debug("[ElasticIndexManager] Starting bulk indexing of elastic documents.");

            var intermediateResponses = new List<BulkResponse>();

            try
            {
                int batchCounter = 0;

                // MoreLinq's Batch yields consecutive chunks, and the last one may be smaller.
                foreach (var batch in bulkRequest.BulkDescriptors.Batch(batchSize))
                {
                    _logger.Debug($"[ElasticIndexManager] Processing batch {++batchCounter} with {batch.Count()} descriptors.");

                    var bulkRequestObject = new BulkRequest
                    {
                        BulkDescriptors = batch.ToList()
                    };

                    var bulkResponse = _client.Bulk(bulkRequestObject, "");

                    // A null response stops the loop and is rethrown; batches already sent stay
                    // indexed, and their responses are discarded.
                    if (bulkResponse == null)
                    {
                        _logger.Error($"[ElasticIndexManager] Received null response for batch {batchCounter}.");
                        throw new Exception($"Null response received for batch {batchCounter}.");
                    }

                    intermediateResponses.Add(bulkResponse);

                    // Item-level errors do not stop the remaining batches; they show up through
                    // the merged IsValid and error lists.
                    if (!bulkResponse.IsValid)
                    {
                        _logger.Warn($"[ElasticIndexManager] Batch {batchCounter} completed with errors.");
                    }
                    else
                    {
                        _logger.Debug($"[ElasticIndexManager] Successfully indexed batch {batchCounter}.");
                    }
                }

                _logger.Debug("[ElasticIndexManager] Merging intermediate responses into final response.");

                // Merging needs at least one response, and the early return above ensures at least
                // one batch was sent.
                return ElasticSearchInteractionHelper.MergeBulkResponses(intermediateResponses);
            }
            catch (Exception ex)
            {
                _logger.Error("[ElasticIndexManager] An error occurred during bulk indexing.", ex);
                throw;
            }
        }

        /// <summary>
        /// Checks existence first, so a missing index is logged rather than treated as a failure.
        /// </summary>
        public void DeleteIndex()
        {
            var isExisting = _client.IndexExists(_indexName);

            if (isExisting)
            {
                _client.DeleteIndex(_indexName);

                _logger.Debug($"[ElasticTarget] The index {_indexName} was deleted!");
            }
            else
            {
                _logger.Debug($"[ElasticTarget] The index {_indexName} is missing, it was manually deleted before.");
            }
        }

        public void TryCreateIndex(string settings = "")
        {
            // The existence check and the creation happen under the lock, so a second caller in
            // this process sees the index the first one created.
            lock (_lock)
            {
                bool isExisting;

                try
                {
                    isExisting = _client.IndexExists(_indexName);
                }
                catch (SimpleHttpResponseException ex)
                {
                    // HTTP failures of the existence check are rethrown as ArgumentException
                    // carrying the status code.
                    throw new ArgumentException($"[ElasticClient] Failed to get index : {_indexName}." +
                                                $"Status code: {ex.StatusCode}.", ex);
                }

                if (!isExisting)
                {
                    try
                    {
                        // Settings default to empty; after creation, metadata version 3.0 is
                        // written, which is what CheckIndexCompatibility later requires.
                        _client.CreateIndex(_indexName, settings);

                        ElasticPutMappingRequest putMappingRequest = new ElasticPutMappingRequest
                        {
                            Metadata = new Dictionary<string, object>
                            {
                                { "creator", "RallaRen Connectivity Hub" },
                                { "version", "3.0" }
                            }
                        };

                        _client.PutMapping(putMappingRequest, new List<string> { _indexName });
                    }
                    catch (Exception ex)
                    {
                        // An index created meanwhile by another process is accepted silently, and
                        // this call writes no metadata to it. Other errors become an
                        // ArgumentException with the original text in the message.
                        if (!ex.Message.ToLower().Contains("resource_already_exists_exception"))
                            throw new ArgumentException($"[ElasticClient] Failed to create an index with the name: {_indexName}. Original elastic error: {ex}");
                    }
                }
                else
                {
                    // check compatibility if index exists
                    CheckIndexCompatibility();
                }
            }
        }

        /// <summary>
        /// Applies a typed mapping update to this index; failures are logged and rethrown
        /// unchanged.
        /// </summary>
        public void PUTMappings(ElasticPutMappingRequest putMappingRequest)
        {
            try
            {
                _client.PutMapping(putMappingRequest, new List<string> { _indexName });
            }
            catch (Exception ex)
            {
                _logger.Error($"[ElasticClient] Failed to post data on index: {_indexName}. Original elastic error: {ex}");
                throw;
            }
        }

        /// <summary>
        /// Works like PUTMappings but sends a prebuilt JSON body.
        /// </summary>
        public void PutMappingsAsJson(string putMappingRequest)
        {
            try
            {
                _client.PutMappingWithJsonBody(putMappingRequest, new List<string> { _indexName });
            }
            catch (Exception ex)
            {
                _logger.Error($"[ElasticClient] Failed to post data on index: {_indexName}. Original elastic error: {ex}");
                throw;
            }
        }

        /// <summary>
        /// Accepts the index only if its mapping metadata holds a version of at least 3.0 by
        /// Version comparison.
        /// </summary>
        private void CheckIndexCompatibility()
        {
            var indexMappings = _client.GetMappings(new List<string> { _indexName });

            // Missing metadata or a missing version key means the index lacks the stamp that
            // TryCreateIndex writes.
            if (indexMappings.IndexMapping[_indexName].Mapping.Metadata == null ||
                !indexMappings.IndexMapping[_indexName].Mapping.Metadata.ContainsKey("version"))
            {
                throw new ApplicationException("The index schema is obsolete. Please upgrade it according to the documentation!");
            }

            var indexVersion = indexMappings.IndexMapping[_indexName].Mapping.Metadata["version"];

            // Version.TryParse needs at least major.minor. "3.0" and "3.2" pass, "2.9" fails the
            // comparison, and "3" or non-numeric text fail to parse; every failure ends in the
            // same exception.
            if (Version.TryParse(indexVersion.ToString(), out var version) && version.CompareTo(new Version(3, 0)) >= 0)
            {
                return;
            }

            throw new ApplicationException("The index schema is obsolete. Please upgrade it according to the documentation!");
        }

        /// <summary>
        /// Collects the IDs of documents whose parent ID field exactly matches any of the given
        /// IDs, fetching pageSize hits per request until a page comes back empty or short.
        /// </summary>
        public List<string> GetAllItemsIdByOriginalDocumentID(IEnumerable<string> originalItemIds, string parentIdPropertyName, int pageSize)
        {
            _logger.Debug($"[ElasticIndexManager] Starting search for child items by original document IDs. " +
                          $"Original doc IDs: {string.Join("; ", originalItemIds)}. Page size: {pageSize}");

            var allItemsIdByParentIdList = new List<string>();

            int page = 0;

            try
            {
                while (true)
                {
                    _logger.Debug($"[ElasticIndexManager] Fetching page {page}.");

                    // From advances by pageSize on each page; the terms query sits in a filter, so
                    // it only selects hits without scoring them.
                    var searchRequest = new ElasticSearchRequest
                    {
                        Size = pageSize,
                        From = page * pageSize,
                        Query = new ElasticQuery
                        {
                            BoolQuery = new BoolQuery
                            {
                                Filter = new List<ElasticQuery>
                                {
                                    new ElasticQuery{ Terms = new Dictionary<string, List<string>>{ { $"{parentIdPropertyName}.{_keywordMarker}",originalItemIds.ToList() } } },
                                }
                            }
                        },

                        TrackTotalHits = true,

                        Source = new SourceFilter
                        {
                            Includes = new List<string>
                            {
                                _idPropertyName
                            }
                        }
                    };

                    var items = _client.Search(new List<string> { _indexName }, searchRequest);

                    // An empty page ends the loop. When the total is an exact multiple of pageSize
                    // this is one extra request: 200 hits at 100 per page take three requests.
                    if (items?.HitsInfo?.Hits == null || !items.HitsInfo.Hits.Any())
                    {
                        _logger.Debug("[ElasticIndexManager] No more results found.");
                        break;
                    }

                    _logger.Debug($"[ElasticIndexManager] Retrieved {items.HitsInfo.Hits.Count} documents on page {page}.");

                    allItemsIdByParentIdList.AddRange(GetIdsFromResponse(items));

                    // A short page is the last one: 230 hits at 100 per page stop after the third
                    // page of 30, with no fourth request.
                    if (items.HitsInfo.Hits.Count < pageSize)
                    {
                        break;
                    }

                    page++;
                }

                _logger.Debug($"[ElasticIndexManager] Search complete. Total documents found: {allItemsIdByParentIdList.Count}.");
            }
            catch (Exception ex)
            {
                _logger.Error("[ElasticIndexManager] An error occurred during the search operation.", ex);
                throw;
            }

            return allItemsIdByParentIdList;
        }

        /// <summary>
        /// Returns each hit's Id in hit order, or an empty list when the response or its hits are
        /// null.
        /// </summary>
        public List<string> GetIdsFromResponse(RallaRen.Elasticsearch.Models.ElasticResponseModels.SearchResponse response)
        {
            var ids = new List<string>();

            if (response?.HitsInfo?.Hits != null)
            {
                foreach (var hit in response.HitsInfo.Hits)
                {
                    ids.Add(hit.Id);
                }
            }

            return ids;
        }

        /// <summary>
        /// Works like GetAllItemsIdByOriginalDocumentID, but also matches the given IDs as document
        /// IDs, so the original documents are returned along with their children.
        /// </summary>
        public IEnumerable<string> GetFinalIDsToDelete(IEnumerable<string> originalItemIds, string parentIdPropertyName, int pageSize)
        {
            _logger.Debug($"[ElasticIndexManager] Starting search for child items by original document IDs.");

            var allItemsIdByParentIdList = new List<string>();

            int page = 0;

            try
            {
                while (true)
                {
                    _logger.Debug($"[ElasticIndexManager] Fetching page {page}.");

                    // With only should clauses, a hit must match at least one of them: either the
                    // parent ID terms or the _id terms.
                    var searchRequest = new ElasticSearchRequest
                    {
                        Size = pageSize,
                        From = page * pageSize,
                        Query = new ElasticQuery
                        {
                            BoolQuery = new BoolQuery
                            {                                
                                Should = new List<ElasticQuery>
                                {
                                    new ElasticQuery{ Terms = new Dictionary<string, List<string>>{ { $"{parentIdPropertyName}.{_keywordMarker}", originalItemIds.ToList() } } },
                                    new ElasticQuery{ Terms = new Dictionary<string, List<string>>{ {"_id", originalItemIds.ToList() } } },
                                }
                            }
                        },

                        TrackTotalHits = true,

                        Source = new SourceFilter
                        {
                            Includes = new List<string>
                            {
                                _idPropertyName
                            }
                        }
                    };

                    var items = _client.Search(new List<string> { _indexName }, searchRequest); // Search for all the sub-items documents that are included in the provided original document IDs.

                    if (items?.HitsInfo?.Hits == null || !items.HitsInfo.Hits.Any())
                    {
                        _logger.Debug("[ElasticIndexManager] No more results found.");
                        break;
                    }

                    _logger.Debug($"[ElasticIndexManager] Retrieved {items.HitsInfo.Hits.Count} documents on page {page}.");

                    allItemsIdByParentIdList.AddRange(GetIdsFromResponse(items));

                    // The same stop rules as in the parent-only search apply: an empty or short
                    // page ends paging.
                    if (items.HitsInfo.Hits.Count < pageSize)
                    {
                        break;
                    }

                    page++;
                }

                _logger.Debug($"[ElasticIndexManager] Search complete. Total documents found: {allItemsIdByParentIdList.Count}.");
            }
            catch (Exception ex)
            {
                _logger.Error("[ElasticIndexManager] An error occurred during the search operation.", ex);
                throw;
            }

            return allItemsIdByParentIdList;
        }

        /// <summary>
        /// Deletes the documents in batches.
        /// </summary>
        public void DeleteDocumentsInBatches(List<string> allIdsToDelete, int _batchPageSize)
        {
            // Deletes the given IDs with one ids delete-by-query per batch; 2500 IDs with batch
            // size 1000 give requests of 1000, 1000 and 500.
            _logger.Debug("[ElasticIndexManager] Starting deletion of documents in batches.");

            // Null or empty input returns before any request is made.
            if (allIdsToDelete == null || !allIdsToDelete.Any())
            {
                _logger.Debug("[ElasticIndexManager] No document IDs provided for deletion.");
                return;
            }

            // Batch the IDs into groups of the specified batch size  
            var batches = allIdsToDelete.Batch(_batchPageSize);
            int batchCount = 0;
            try
            {
                // Construct a single query for each batch
                foreach (var ids in batches)
                {
                    batchCount++;

                    _logger.Debug($"[ElasticIndexManager] Processing batch {batchCount} with {ids.Count()} document IDs.");

                    // Build the request
                    var query = new ElasticQuery
                    {
                        IdsQuery = new IdsQuery
                        {
                            Values = ids.ToList()
                        }
                    };

                    // Execute the delete request using DeleteByQuery
                    _client.DeleteByQuery(new List<string> { _indexName }, query);

                    // Log each request
                    _logger.Debug($"[ElasticIndexManager] Batch {batchCount} processed successfully.");
                }

                _logger.Debug("[ElasticIndexManager] All batches processed successfully.");
            }
            catch (Exception ex)
            {
                // A failing batch stops the remaining ones, and the earlier batches have already
                // been deleted.
                _logger.Error("[ElasticIndexManager] An error occurred during the deletion operation.", ex);
                throw;
            }
        }
    }

}
