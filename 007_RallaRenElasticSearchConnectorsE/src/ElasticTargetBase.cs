/*
 * Connects a content pipeline to an Elasticsearch-style index. The constructor reads the target
 * URL and timeout from the destination's custom parameters. It then creates an object builder and
 * an index manager through the abstract CreateIndexManager, and caches active metadata by title.
 * SyncMetadata creates the index with knn and analyzer settings and enforces the field-count
 * limit. AddContent and UpdateContent share AddOrUpdateContent, which pushes per-field mappings
 * before sending a bulk request. Deletes and id lookups go through the same index manager, paged
 * by _batchPageSize, while GetIndexName and ExtractElasticAddressAndIndex turn content names and
 * URLs into index names and server addresses.
 */
namespace RallaRen.ElasticSearch.ConnectorsExtension
{
    using RallaRen.ElasticSearch.ConnectorsExtension.Builders;
    using RallaRen.Elasticsearch.Helpers;
    using DorbeRex.Search.Logging;
    using RallaRen.Elasticsearch.Models.ElasticResponseModels;
    using RallaRen.ElasticSearch.Indexing;
    using RallaRen.ElasticSearch.Indexing.Managers;
    using Newtonsoft.Json;
    using DorbeRex.Search.Common;
    using DorbeRex.Search.DataAccess;
    using DorbeRex.Search.Logging;
    using DorbeRex.Toolkit.Common;
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Linq;
    using System.Net;
    using System.Text;
    using RallaRen.Elasticsearch.Models;

    public abstract class ElasticTargetBase : DestinationBase
    {
        private static readonly ILogger _logger = LogManager.GetLogger(typeof(ElasticTarget));

        /// <summary>
        /// Starts at 30 and is reassigned in the constructor. A non-numeric ElasticConnection value
        /// leaves 0 here, because int.TryParse writes its out argument even when parsing fails.
        /// </summary>
        private readonly int _timeout = 30;
        private ElasticObjectBuilder _elasticObjectBuilder;
        private ElasticIndexManager _elasticIndexManager;       
        /// <summary>
        /// Keyed by metadata title, ignoring case, so "Title" and "title" share one entry and the
        /// later one wins. The constructor fills it with active fields only, and IndexBatchItems
        /// reads it for mappings and document building.
        /// </summary>
        private Dictionary<string, MetadataItem> _elasticMapping = new(StringComparer.OrdinalIgnoreCase);
        private string _elasticServerAddress;
        private string _indexName;
        /// <summary>
        /// Used as the page size for bulk indexing, deletes and id lookups, and also as the
        /// field-count threshold. Because the checks use &gt;=, 499 qualifying fields pass and 500
        /// are rejected.
        /// </summary>
        private const int _batchPageSize = 500;

        /// <summary>
        /// Null when the content has no target-specific parameters. GetIndexRequest adds an
        /// analysis block only when this holds non-whitespace text.
        /// </summary>
        protected readonly string _analyzerName;

        /// <summary>
        /// The order matters: the URL is parsed first, then the content's TargetIndex replaces any
        /// index taken from the URL, and only then are the builder and index manager created with
        /// that final name.
        /// </summary>
        protected ElasticTargetBase(ContentItem contentItem, IDalServiceFactory dalServiceFactory) : base(contentItem, dalServiceFactory)
        {
            //Url validation
            (_elasticServerAddress, _indexName) = ExtractElasticAddressAndIndex((string)DestItem.CustomParameterValues["ElasticUrl"]);
            //Connection timeout
            _timeout = 30;
            // An absent key or an empty value keeps the default timeout of 30.
            if (DestItem.CustomParameterValues.ContainsKey("ElasticConnection"))
            {
                string connectionParam = (string)DestItem.CustomParameterValues["ElasticConnection"];
                if (!string.IsNullOrEmpty(connectionParam))
                {
                    int.TryParse(connectionParam, out _timeout);
                }
            }
            if (!string.IsNullOrEmpty(_indexName))
            {
                _logger.Warn("Target url contains an index: " + _indexName + ". The index name assigned to the content will be used instead: " + _contentItem.TargetIndex + ".Please remove the index name from the url");
            }
            _indexName = _contentItem.TargetIndex;
            _analyzerName = contentItem.TargetSpecificParameters?.SelectedAnalyzer;
            _elasticObjectBuilder = new ElasticObjectBuilder(_indexName);
            // CreateIndexManager is abstract and is called from this base constructor, so it runs
            // before the derived constructor body. An override therefore sees derived instance
            // fields that are not yet assigned.
            _elasticIndexManager = CreateIndexManager(_elasticServerAddress, _indexName, destID, _timeout);

            try
            {
                // Fields that are inactive are logged and left out, so no mapping or document
                // property is built for them later.
                foreach (MetadataItem metadata in _metadataSchema)
                {
                    if (metadata.IsActive)
                        _elasticMapping[metadata.Title] = metadata;
                    else
                        _logger.Debug("ElasticTarget.SyncMetadata skipping inactive metadata: {0}",metadata.Title);
                }
            }
            catch (Exception ex)
            {
                // The failure is logged and not rethrown, so the object is still built, possibly
                // with only part of _elasticMapping filled.
                _logger.Error("ElasticTarget.SyncMetadata failed. Please run the target content reset job before synchonizing metadata.", ex);
            }

        }

        /// <summary>
        /// Only the field initializers run here: _timeout is 30 and the mapping dictionary is
        /// empty, while the builder, index manager and addresses stay null.
        /// </summary>
        protected ElasticTargetBase()
        {
        }

        /// <summary>
        /// Left empty; all setup happens in the constructor.
        /// </summary>
        public override void Init()
        {
        }

        public override void SyncMetadata(MetadataField[] metadataFields)
        {
            // The index is created before the empty check below, so even a null or empty field
            // array produces an index request, built with whatever settings apply.
            var indexRequest = GetIndexRequest(metadataFields);
            _elasticIndexManager.TryCreateIndex(indexRequest);


            if (metadataFields == null || metadataFields.Length == 0)
            {
                _logger.Debug("SyncMetadata  for " + _indexName + " received empty collection of metadata fields.");
                return;
            }

            _logger.Debug($"SyncMetadata starting for:{_indexName}. Synchronizing {metadataFields.Count()} fields");

            int maxPageSize = _batchPageSize;
            // Counts only active fields that are refinable, retrievable, searchable or sortable.
            // For example, 600 fields with 120 inactive and 10 having none of the four flags give
            // 470, which passes.
            int count = metadataFields.Where(metadata => metadata.IsActive && (metadata.IsRefinable || metadata.IsRetrievable || metadata.IsSearchable || metadata.IsSortable)).Count();
            if (count >= maxPageSize)
            {
                throw new Exception("You can't have more than 500 metadata fields in your Content. Please reduce the number of refinable, retrievable or searchable fields using the Metadata mapping page: you can either delete or make inactive any field that you don't need to push in elastic.");
            }
        }

        /// <summary>
        /// Builds the JSON body of the index-settings request. When neither knn nor analysis
        /// applies, the Index dictionary stays empty and the settings carry an empty index object.
        /// </summary>
        private string GetIndexRequest(MetadataField[] metadataFields)
        {

            var mappingDict = new Dictionary<string, object>();

            // Only AwsOpenSearchSpecificMetadataParameters flagged as vector fields turn on knn. A
            // single such field is enough.
            var vector = metadataFields?.FirstOrDefault(x => x.TargetSpecificParameters is AwsOpenSearchSpecificMetadataParameters && ((AwsOpenSearchSpecificMetadataParameters)x.TargetSpecificParameters).IsVectorField);
            
            if (vector is not null)
            {
                mappingDict["knn"] = true;
            }

            // With _analyzerName "standard", the settings gain an analysis block whose default
            // analyzer has type "standard".
            if (!string.IsNullOrWhiteSpace(_analyzerName))
            {
                mappingDict["analysis"] = new
                {
                    analyzer = new Dictionary<string, object>
                    {
                        {"default", new { type=_analyzerName} }
                    }
                };
            }

            var putRequest = new ElasticPutSettingRequest()
            {
                Settings = new SettingProperties
                {
                    Index = mappingDict
                }
            };

            string requestJson = SerializationHelper.Serialize(putRequest);
            return requestJson;

        }

        /// <summary>
        /// Adding and updating share one path; the two public methods differ only in their log
        /// text.
        /// </summary>
        public override ProcessResultWrapper AddContent(CrawlItemData[] crawlItemData, int maxTextSize, ref StringBuilder trace)
        {
            _logger.Info("[ElasticTarget] Adding content. Processing " + crawlItemData.Length.ToString() + "items.");
            Stopwatch sw = Stopwatch.StartNew();
            ProcessResultWrapper result = AddOrUpdateContent(crawlItemData, maxTextSize);
            _logger.Info("[ElasticTarget] Finished adding content. Processed " + result.pr.Length.ToString() + " items. Elapsed time: " + sw.ElapsedMilliseconds.ToString() + " ms.");
            return result;
        }

        public override ProcessResultWrapper UpdateContent(CrawlItemData[] crawlItemData, int maxTextSize, ref StringBuilder trace)
        {
            _logger.Info("[ElasticTarget] Updating content. Processing " + crawlItemData.Length.ToString() + "items.");
            var sw = Stopwatch.StartNew();
            ProcessResultWrapper result = AddOrUpdateContent(crawlItemData, maxTextSize);
            _logger.Info("[ElasticTarget] Finished updating content. Processed " + result.pr.Length.ToString() + " items. Elapsed time: " + sw.ElapsedMilliseconds.ToString() + " ms.");
            return result;
        }

        /// <summary>
        /// Every remoteid is deleted in pages of _batchPageSize, but the call returns one
        /// ProcessResult for the whole batch, labelled with the first item's remoteid. Failures are
        /// recorded in that result instead of being thrown.
        /// </summary>
        public override ProcessResultWrapper DeleteContent(CrawlItem[] crawlItems, ref StringBuilder trace)
        {
            ProcessResultWrapper result = new ProcessResultWrapper();

            _logger.Info("[DeleteContent] Deleting content.");
            var sw = Stopwatch.StartNew();

            // IDs of crawl items which needs to be deleted.
            List<string> deletingIDs = crawlItems.Select(i => i.remoteid).ToList();

            // An empty array makes First throw before the try block, so that exception reaches the
            // caller.
            CrawlItem crawlItem = crawlItems.First();
            ProcessResult processResult = new ProcessResult();
            try
            {
                // The stopwatch is still running, so the elapsed time covers every delete page.
                _elasticIndexManager.DeleteDocumentsInBatches(deletingIDs, _batchPageSize);
                processResult.elapsedtime = (int)sw.ElapsedMilliseconds;
                processResult.errorFlag = false;
                processResult.remoteID = crawlItem.remoteid;
            }
            catch (Exception ex)
            {
                sw.Stop();
                // A 404 whose message parses as not_found only adds an info log. The result is
                // still flagged as an error below.
                if (ex is SimpleHttpResponseException restException && restException.StatusCode == HttpStatusCode.NotFound)
                {
                    if (IsNotFoundExceptionMessage(ex.Message))
                    {
                        _logger.Info("[DeleteContent] Item to be deleted not found in the elastic index for UID: " + crawlItem.uid.ToString());
                    }
                }

                processResult.elapsedtime = (int)sw.ElapsedMilliseconds;
                processResult.errorFlag = true;
                processResult.errorMSG = ex.ToString();

                _logger.Error("[DeleteContent] An error occured while deleting item with " + $"UID: '{crawlItem.uid}'. " + "ID: '" + crawlItem.id + "'. " + $"Elapsed time: {sw.ElapsedMilliseconds} ms .");
                _logger.Error($"[DeleteContent] Error message: {ex}");
            }

            _logger.Debug($"[DeleteContent] Deleted item with UID: '{crawlItem.uid}'. Elapsed time: {sw.ElapsedMilliseconds} ms .");
            result.pr = new ProcessResult[] { processResult };
            _logger.Info("[DeleteContent] Finished deleting content. Elapsed time: " + sw.ElapsedMilliseconds.ToString() + " ms.");
            return result;
        }

        /// <summary>
        /// Deletes the whole index rather than individual documents, and returns 1 whatever the
        /// outcome.
        /// </summary>
        public override int FlushRemoteContent(ref StringBuilder trace)
        {
            _elasticIndexManager.DeleteIndex();
            return 1;
        }

        /// <summary>
        /// One document id, taken from the first item, is used for the whole batch both when
        /// building bulk entries and when reading results. Unlike DeleteContent, this method logs
        /// failures and rethrows them.
        /// </summary>
        protected virtual ProcessResultWrapper AddOrUpdateContent(CrawlItemData[] crawlItemData, int maxTextSize)
        {
            Stopwatch sw = Stopwatch.StartNew();

            var documentId = _elasticObjectBuilder.GetDocumentId(crawlItemData.FirstOrDefault());
            // An empty array throws here, since First has no default.
            CrawlItemData crawlItem = crawlItemData.First();

            try
            {

                var response = IndexBatchItems(crawlItemData, maxTextSize, documentId);

                // Converts the bulk response into per-item process results, keyed by the same
                // documentId that was used for indexing.
                ProcessResultWrapper processResult = ElasticSearchInteractionHelper.GetProcessResultFromBulkResponse(response, documentId);


                _logger.Debug($"[AddOrUpdateContent] Added/Updated item with URL: '{crawlItem.Url}' Document Id: '{documentId}'. Elapsed time: {sw.ElapsedMilliseconds} ms .");
                return processResult;
            }
            catch (Exception ex)
            {
                sw.Stop();
                _logger.Error("[AddOrUpdateContent] An error occured while adding/updating item with ID: '" + crawlItem.InternalId.Id + "', URL: '" + crawlItem.Url + "'. Document Id: '" + documentId + "'. " + $"Elapsed time: {sw.ElapsedMilliseconds} ms .");
                _logger.Error($"[AddOrUpdateContent] Error message: {ex}");
                throw;
            }
        }

        /// <summary>
        /// On every call, this method sends mappings for fields with target-specific parameters
        /// before it indexes. A field with advanced settings contributes raw JSON to keyValues,
        /// while a vector or semantic field without them gets a generated MappingProperties. No
        /// field ever gets both.
        /// </summary>
        protected virtual BulkResponse IndexBatchItems(CrawlItemData[] items, int maxTextSize, string documentId)
        {
            Stopwatch sw = Stopwatch.StartNew();
            _logger.Debug($"[IndexBatchItems] Start processing. Document ID: {documentId}");

            BulkResponse response;

            try
            {
                var keyValues = new Dictionary<string, object>();
                // Includes only fields that carry target-specific parameters; fields without them
                // skip mapping entirely.
                var inf = _elasticMapping.Where(x=>x.Value.TargetSpecificParameters != null).ToList();
                if (inf.Any())
                {
                    var propertyMapping = new ElasticPutMappingRequest() { Properties = new() };
                    foreach (var itm in inf)
                    {
                        var mdItem = itm.Value;
                        MappingProperties maps = null;
                        if (mdItem.TargetSpecificParameters is ElasticSearchSpecificMetadataParameters targetSpecificConfig)
                        {
                            // Either enable flag routes the field to the raw-JSON path, even when
                            // it is also a vector or semantic field.
                            if (targetSpecificConfig.EnableSemanticAdvancedSettings || targetSpecificConfig.EnableAdvancedSettings)
                            {
                                // The settings text is chosen by IsVectorField, not by which flag
                                // is set. For example, a vector field with only
                                // EnableSemanticAdvancedSettings still uses AdvancedSettings.
                                string advancedSettings = targetSpecificConfig.IsVectorField ? targetSpecificConfig.AdvancedSettings : targetSpecificConfig.SemanticAdvancedSettings;
                                ElasticOpensearchCommon.SetFieldMappingIfAvailable(advancedSettings, itm.Key, keyValues);
                            }                            
                            else if (targetSpecificConfig.IsVectorField || targetSpecificConfig.IsSemanticTextField)
                            {                                
                                // Reached only for vector or semantic fields without advanced
                                // settings; other ElasticSearch parameters give no mapping.
                                maps = GetElasticSearchMapping(targetSpecificConfig);
                            }
                        }
                        if (maps is not null)
                        {
                            propertyMapping.Properties[itm.Key] = maps;
                        }
                    }
                    // Typed mappings and raw JSON mappings go out as two separate requests, and
                    // each is skipped when it has nothing to send.
                    if (propertyMapping.Properties.Count > 0)
                        _elasticIndexManager.PUTMappings(propertyMapping);

                    if (keyValues.Count > 0)
                    {
                        // Wraps the collected field mappings as {"properties":{...}} on a single
                        // line.
                        string setingParam = Newtonsoft.Json.JsonConvert.SerializeObject(new { properties = keyValues }, Newtonsoft.Json.Formatting.None);
                        _elasticIndexManager.PutMappingsAsJson(setingParam);
                    }
                }


                var separatedItems = _elasticObjectBuilder.BuildElasticObjects(
                    items,
                    documentId,
                    _elasticMapping,
                    "escbase_fulltextcontent",
                    maxTextSize);


                var bulkRequest = new BulkRequest { BulkDescriptors = separatedItems };

                _logger.Debug($"[IndexBatchItems] Sending bulk request. Document ID: {documentId}");

                // The index manager sends the descriptors in pages of _batchPageSize, which is
                // 500.
                response = _elasticIndexManager.IndexBulkDocuments(bulkRequest, _batchPageSize);

                _logger.Debug($"[IndexBatchItems] Bulk indexing completed successfully. Document ID: {documentId}");
            }
            catch (Exception ex)
            {

                _logger.Error($"[IndexBatchItems] Error occurred. Document ID: {documentId}. Message: {ex.Message}", ex);
                throw;
            }
            finally
            {
                // Runs on both success and failure, so the timing is logged even when the
                // exception is rethrown.
                sw.Stop();
                _logger.Info($"[IndexBatchItems] Processing completed. Document ID: {documentId}. Execution time: {sw.ElapsedMilliseconds} ms.");
            }

            return response;
        }

        /// <summary>
        /// Called only when IsVectorField or IsSemanticTextField is set. The vector branch is
        /// checked first, so a field with both flags gets dense_vector.
        /// </summary>
        private MappingProperties GetElasticSearchMapping(ElasticSearchSpecificMetadataParameters targetSpecificConfig)
        {
            MappingProperties mapping;

            // For example, Dimensions 384, Similarity "cosine" and Algorithm "hnsw" give an
            // indexed dense_vector with index_options type "hnsw".
            if (targetSpecificConfig.IsVectorField)
            {
                mapping = new MappingProperties
                {
                    Type = "dense_vector",
                    Dims = targetSpecificConfig.Dimensions,
                    Index = true,
                    Similarity = targetSpecificConfig.Similarity,
                    IndexOptions = new Dictionary<string, object>
                    {
                        { "type", targetSpecificConfig.Algorithm }
                    }
                };
            }
            else
            {
                // A blank or whitespace InferenceId becomes null, so no inference id is passed.
                mapping = new MappingProperties()
                {
                    Type = "semantic_text",
                    InferenceId = string.IsNullOrWhiteSpace(targetSpecificConfig.InferenceId) ? null : targetSpecificConfig.InferenceId,
                };
            }
            return mapping;
        }


        /// <summary>
        /// Derives the parent document id of each item and asks the index for every document whose
        /// parentIdPropertyName matches one of them. Errors are logged and rethrown.
        /// </summary>
        public override IEnumerable<string> GetExistingChildItemIds(CrawlItemData[] ci, string parentIdPropertyName)
        {
            var sw = Stopwatch.StartNew();
            try
            {
                // Duplicate ids are dropped, so several chunks of one parent document cause a
                // single lookup.
                IEnumerable<string> originalDocumentIds = ci.Select(item => _elasticObjectBuilder.GetDocumentId(item)).Distinct();
                _logger.Debug("[GetExistingChildItemIds] Original Item IDs to look up: " + string.Join(", ", originalDocumentIds) + ".");

                List<string> itemIdsToDelete = _elasticIndexManager.GetAllItemsIdByOriginalDocumentID(originalDocumentIds, parentIdPropertyName, _batchPageSize);

                _logger.Debug("[GetExistingChildItemIds] Successfully retrieved existing item IDs. Item IDs retrieved: " + string.Join(", ", itemIdsToDelete) + ".");
                return itemIdsToDelete;
            }
            catch (Exception ex)
            {
                _logger.Error($"[GetExistingChildItemIds] Error occurred. {ex}");
                throw;
            }
            finally
            {
                sw.Stop();
                _logger.Info($"[GetExistingChildItemIds] Processing completed. Execution time: {sw.ElapsedMilliseconds} ms.");
            }
        }

        /// <summary>
        /// Expands the given remoteids into all matching ids found through the
        /// escbase_originaldocumentid field. It returns CrawlItems with only remoteid filled in,
        /// while uid and id keep their default values.
        /// </summary>
        public override CrawlItem[] GetRelatedItemsToDelete(CrawlItem[] ci)
        {
            var sw = Stopwatch.StartNew();
            try
            {
                _logger.Debug($"[GetRelatedItemsToDelete] Fetching final IDs to delete for {ci.Length} items.");

                var idsToDelete = _elasticIndexManager.GetFinalIDsToDelete(ci.Select(c => c.remoteid), "escbase_originaldocumentid", _batchPageSize);

                _logger.Debug($"[GetRelatedItemsToDelete] Final IDs to delete retrieved successfully.");

                var itemIdsToDelete = idsToDelete.Select(id => new CrawlItem() { remoteid = id }).ToArray();

                _logger.Debug($"[GetRelatedItemsToDelete] Returning {itemIdsToDelete.Length} items for deletion.");

                return itemIdsToDelete;
            }
            catch (Exception ex)
            {
                _logger.Error($"[GetRelatedItemsToDelete] Error occurred. Message: {ex.Message}", ex);
                throw;
            }
            finally
            {
                sw.Stop();
                _logger.Info($"[GetRelatedItemsToDelete] Processing completed. Execution time: {sw.ElapsedMilliseconds} ms.");
            }
        }

        /// <summary>
        /// Turns a content name into an index name in four steps: it removes the listed characters,
        /// strips leading '-', '_' and '+', caps the length at 254 UTF-8 bytes and lowercases the
        /// result. For example, "_My Content: #1" becomes "_MyContent1", then "MyContent1", then
        /// "mycontent1".
        /// </summary>
        public override string GetIndexName(string contentName)
        {
            string[] illegalCharacters =
            {
                "\\", "/", "?", " ", "|", ",", "#", "<", ">", ":", "*", "\""
            };

            string indexName = contentName;

            if (String.IsNullOrEmpty(indexName))
                throw new Exception("Content name is empty. Cannot create target index from content");

            // Each listed character is removed wherever it occurs, not only at the ends.
            for (int i = 0; i < illegalCharacters.Length; i++)
            {
                if (indexName.Contains(illegalCharacters[i]))
                    indexName = indexName.Replace(illegalCharacters[i], String.Empty);
            }

            if (String.IsNullOrEmpty(indexName))
                throw new Exception("Index name is empty after removing illegal characters");

            // Only leading characters are stripped; "a-b" keeps its hyphen, while "--+ab" becomes
            // "ab".
            while (indexName.Length > 0 && !IsCharacterValid(indexName, 0))
            {
                indexName = indexName.Substring(1);
            }

            if (String.IsNullOrEmpty(indexName))
                throw new Exception("Index name is empty after removing forbidden characters at the beginning");

            var indexNameSizeInBytes = Encoding.UTF8.GetBytes(indexName);

            // The limit is counted in bytes, not characters. A 300-byte name is cut to its first
            // 254 bytes and then decoded again.
            if (indexNameSizeInBytes.Length >= 255)
            {
                var newBytes = new byte[254];
                Array.Copy(indexNameSizeInBytes, newBytes, newBytes.Length);
                indexName = Encoding.UTF8.GetString(newBytes);
            }

            // Lowercasing happens after the byte cap, so the cap was measured on the text before
            // lowercasing.
            return indexName.ToLower();
        }

        /// <summary>
        /// Returns readable problems instead of throwing. It checks the field-count limit, vector
        /// fields that are not Numeric and semantic fields that are not Text, and it only inspects
        /// ElasticSearchSpecificMetadataParameters.
        /// </summary>
        public override List<string> MetadataDiagnostics(MetadataField[] metadataFields)
        {
            _logger.Debug("MetadataDiagnostics for Elastic target started. Diagnosing {0} fields.", metadataFields.Count());
            List<string> log = new List<string>();
            // An empty array returns before the base diagnostics run, so no base messages appear.
            if (metadataFields.Length == 0)
            {
                return log;
            }

            log.AddRange(base.MetadataDiagnostics(metadataFields));


            int maxPageSize = _batchPageSize;
            int count = metadataFields.Where(metadata => metadata.IsActive && (metadata.IsRefinable || metadata.IsRetrievable || metadata.IsSearchable || metadata.IsSortable)).Count();
            if (count >= maxPageSize)
            {
                log.Add($"You are trying to create a schema with {count} fields. You can't have more than 500 metadata fields in your Content. " +
                                "Please reduce the number of fields: you can either delete or make inactive any field that you don't need to push in Elastic Search.");
            }

            // The type check ignores case, so "numeric" and "NUMERIC" both count as Numeric.
            // Inactive fields are not counted.
            int invalidVectorCount = metadataFields.Where(md => md.IsActive && ((md.TargetSpecificParameters as ElasticSearchSpecificMetadataParameters)?.IsVectorField ?? false) && md.Type.ToLower() != "Numeric".ToLower()).Count();
            if (invalidVectorCount > 0)
            {
                log.Add($"There are {invalidVectorCount} metadata properties that are not Numeric, but marked as vector fields. Make sure to create vector metadata properties with data type as Numeric.");
            }

            // Same pattern as the vector check, requiring the Text type for fields flagged as
            // semantic text.
            int invalidSemanticCount = metadataFields.Where(md => md.IsActive && ((md.TargetSpecificParameters as ElasticSearchSpecificMetadataParameters)?.IsSemanticTextField ?? false) && md.Type.ToLower() != "Text".ToLower()).Count();
            if (invalidSemanticCount > 0)
            {
                log.Add($"There are {invalidSemanticCount} metadata properties that are not Text, but marked as semantic fields. Make sure to create semantic metadata properties with data type as Text.");
            }

            return log;
        }

        /// <summary>
        /// Used only on the first character of a name: '-', '_' and '+' are rejected there and
        /// every other character is accepted.
        /// </summary>
        private bool IsCharacterValid(string input, int index)
        {
            switch (input[index])
            {
                case '-':
                case '_':
                case '+':
                    return false;
                default:
                    return true;
            }
        }

        protected (string elasticServerAddress, string indexName) ExtractElasticAddressAndIndex(string elasticAddressAndIndex)
        {
            string elasticServerAddress;
            string indexName = String.Empty;

            // RelativeOrAbsolute lets relative strings pass this check. The Uri constructor below
            // then rejects them and raises the "not a valid URI" error.
            var isUri = Uri.IsWellFormedUriString(elasticAddressAndIndex, UriKind.RelativeOrAbsolute);

            if (!isUri)
            {
                elasticAddressAndIndex = elasticAddressAndIndex.TrimEnd('/');
                var newErrorMsg = "[ElasticTarget] The address of the elastic index: '" + elasticAddressAndIndex + "', is not a well formed URI address. Please check for invisible characters.";
                _logger.Error(newErrorMsg);
                throw new Exception(newErrorMsg);
            }

            Uri uri;
            try
            {
                uri = new Uri(elasticAddressAndIndex.Trim());
            }
            catch
            {
                elasticAddressAndIndex = elasticAddressAndIndex.TrimEnd('/');
                var newErrorMsg = "[ElasticTarget] The address of the elastic index: '" + elasticAddressAndIndex + "', is not a valid URI address.";
                _logger.Error(newErrorMsg);
                throw new Exception(newErrorMsg);
            }

            // A URL with no path, or with only "/", has one segment, so the address is kept as
            // given, trailing slash included, and the index is empty.
            if (uri.Segments.Length < 2)
            {
                elasticServerAddress = elasticAddressAndIndex;
                indexName = "";
            }
            else
            {
                // Splits on the last '/' of the raw string, not of the parsed Uri. Trailing
                // slashes are removed first. Query strings and fragments stay in
                // the index part.
                elasticAddressAndIndex = elasticAddressAndIndex.TrimEnd('/');
                int lastSlashIndex = elasticAddressAndIndex.LastIndexOf("/", StringComparison.InvariantCulture);
                elasticServerAddress = elasticAddressAndIndex.Substring(0, lastSlashIndex);
                indexName = elasticAddressAndIndex.Substring(lastSlashIndex + 1);
            }

            return (elasticServerAddress, indexName);
        }

        public abstract ElasticIndexManager CreateIndexManager(string elasticServerAddress, string indexName, int id, int timeout);

        /// <summary>
        /// Looks for StatusCode:"..." and "result":"..." inside the message and returns true only
        /// for NotFound with the result not_found. Enum.TryParse also accepts numbers, so
        /// StatusCode:"404" matches as well.
        /// </summary>
        public bool IsNotFoundExceptionMessage(string exceptionMessage)
        {
            try
            {
                // If a marker is missing, IndexOf returns -1, so parsing starts near the beginning
                // of the message. Any exception from Substring makes the method return false.
                int statusCodeStart = exceptionMessage.IndexOf("StatusCode:\"") + "StatusCode:\"".Length;
                int statusCodeEnd = exceptionMessage.IndexOf("\"", statusCodeStart);
                string statusCodeText = exceptionMessage.Substring(statusCodeStart, statusCodeEnd - statusCodeStart);

                int resultStart = exceptionMessage.IndexOf("\"result\":\"") + "\"result\":\"".Length;
                int resultEnd = exceptionMessage.IndexOf("\"", resultStart);
                string resultText = exceptionMessage.Substring(resultStart, resultEnd - resultStart);

                if (!Enum.TryParse(statusCodeText, out HttpStatusCode statusCode))
                    return false;

                return statusCode == HttpStatusCode.NotFound && resultText.Equals("not_found");
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
