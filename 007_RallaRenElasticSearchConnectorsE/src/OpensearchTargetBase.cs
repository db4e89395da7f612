/*
 * Base for OpenSearch-style targets. The constructor resolves the server address and timeout,
 * takes the index name from the content item, creates the object builder and index manager, and
 * loads active schema fields into a case-insensitive mapping keyed by title. Add and update both
 * go through AddOrUpdateContent: it takes the document id from the first item, pushes vector-field
 * mappings where configured, builds bulk descriptors with ElasticObjectBuilder, and sends them in
 * pages of 500. MetadataDiagnostics adds checks on field count and vector field types to the base
 * checks.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using Newtonsoft.Json;

using DorbeRex.Search.Logging;

using DorbeRex.Search.DataAccess;
using DorbeRex.Search.Common;
using DorbeRex.Toolkit.Common;

using RallaRen.Elasticsearch.Models;
using RallaRen.ElasticSearch.Indexing.Models;
using RallaRen.ElasticSearch.Indexing.Managers;
using RallaRen.ElasticSearch.ConnectorsExtension.Builders;
using static DorbeRex.Search.DataAccess.SharedSearchEngineMetadataParameters;
using RallaRen.Elasticsearch.Models.ElasticResponseModels;
using RallaRen.ElasticSearch.Indexing;

namespace RallaRen.ElasticSearch.ConnectorsExtension
{
    public abstract class OpensearchTargetBase : ElasticTargetBase
    {
        #region Private members
        private static readonly ILogger _logger = LogManager.GetLogger(typeof(OpensearchTargetBase));
        /// <summary>
        /// Also reused by MetadataDiagnostics as the limit on the number of metadata fields.
        /// </summary>
        private const int _batchPageSize = 500;
        private ElasticObjectBuilder _elasticObjectBuilder;
        private ElasticIndexManager _elasticIndexManager;
        /// <summary>
        /// Keys are schema titles compared ignoring case, so crawl property ids match titles
        /// regardless of case.
        /// </summary>
        private Dictionary<string, MetadataItem> _elasticMapping = new Dictionary<string, MetadataItem>(StringComparer.OrdinalIgnoreCase);
        private string _elasticServerAddress;
        private string _indexName;
        private int _timeout = 30;
        #endregion
        #region Constructors

        /// <summary>
        /// Order matters: _indexName must be replaced by TargetIndex before the builder and index
        /// manager are created, because both keep the name they receive.
        /// </summary>
        public OpensearchTargetBase(ContentItem contentItem, IDalServiceFactory dalServiceFactory) : base(contentItem, dalServiceFactory) { 
            (_elasticServerAddress, _indexName) = ExtractElasticAddressAndIndex(DestItem.CustomParameterValues["ElasticUrl"] as string);

            // set default timeout
            _timeout = 30; 

            // this discovery param is optional
            if (DestItem.CustomParameterValues.ContainsKey("ElasticConnection"))
            {
                string timeout = DestItem.CustomParameterValues["ElasticConnection"] as string;
                // An empty value keeps 30 seconds; a non-numeric value leaves 0, since TryParse
                // writes 0 to its out argument on failure.
                if (!string.IsNullOrEmpty(timeout)) int.TryParse(timeout, out _timeout);
            }

            // Any index name in the URL is only reported; the next line always replaces it.
            if(!string.IsNullOrEmpty(_indexName))
            {
                _logger.Warn($"Target url contains an index: {_indexName}. The index name assigned to the content will " +
                    $"be used instead: {_contentItem.TargetIndex}" +
                    $".Please remove the index name from the url");
            }
            _indexName = _contentItem.TargetIndex;
            _elasticObjectBuilder = new ElasticObjectBuilder(_indexName);
            _elasticIndexManager = CreateIndexManager(_elasticServerAddress, _indexName, destID, _timeout);

            // A failure while reading the schema is logged and not rethrown, so the target is
            // built with an empty mapping, and ElasticObjectBuilder then indexes every non-null
            // property and the full content.
            try
            {
                //get all the metdata defined for this target
                foreach (var md in _metadataSchema)
                {
                    // this should only include the active metadata
                    if (md.IsActive)
                        _elasticMapping[md.Title] = md;
                    else
                        _logger.Debug("ElasticTarget.SyncMetadata skipping inactive metadata: {0}", md.Title);
                }
            }
            catch (Exception ex)
            {
                //there is nothing defined in the schema, the content target reset will create the schema and update the mapping
                _logger.Error("ElasticTarget.SyncMetadata failed. Please run the target content reset job before synchonizing metadata.", ex);
            }
        }

        /// <summary>
        /// Sets up none of the fields; the indexing methods depend on state created only by the
        /// other constructor.
        /// </summary>
        public OpensearchTargetBase() { }
        #endregion
        #region Target operations
        /// <summary>
        /// Identical to UpdateContent apart from the log text; trace is not written to.
        /// </summary>
        public override ProcessResultWrapper AddContent(CrawlItemData[] crawlItemData, int maxTextSize, ref StringBuilder trace)
        {
            _logger.Info($"[ElasticTarget] Adding content. Processing {crawlItemData.Length.ToString()}items.");
            var stopWatch = Stopwatch.StartNew();
            var result = AddOrUpdateContent(crawlItemData, maxTextSize);
            _logger.Info($"[ElasticTarget] Finished adding content. Processed {result.pr.Length} items. Elapsed time: {stopWatch.ElapsedMilliseconds} ms.");
            return result;
        }

        public override ProcessResultWrapper UpdateContent(CrawlItemData[] crawlItemData, int maxTextSize, ref StringBuilder trace)
        {
            _logger.Info($"[ElasticTarget] Updating content. Processing {crawlItemData.Length.ToString()}items.");
            var stopWatch = Stopwatch.StartNew();
            var result = AddOrUpdateContent(crawlItemData, maxTextSize);
            _logger.Info($"[ElasticTarget] Finished updating content. Processed {result.pr.Length} items. Elapsed time: {stopWatch.ElapsedMilliseconds} ms.");
            return result;
        }
        #endregion
        #region Helpers
        protected override ProcessResultWrapper AddOrUpdateContent(CrawlItemData[] crawlItemData, int maxTextSize)
        {
            var stopwatch = Stopwatch.StartNew();
            // The first item supplies the id for the whole batch; an empty array throws here or on
            // the next line, outside the try, so that failure is not logged by the catch below.
            string documentId = _elasticObjectBuilder.GetDocumentId(crawlItemData.FirstOrDefault());
            var crawlData = crawlItemData.First();
            try
            {
                var result = IndexBatchItems(crawlItemData, maxTextSize, documentId);
                // Turns the bulk response into per-item results tied to documentId.
                var processResult = ElasticSearchInteractionHelper.GetProcessResultFromBulkResponse(result, documentId);
                _logger.Debug($"[AddOrUpdateContent] Added/Updated item with URL: '{crawlData.Url}' " +
                                $"Document Id: '{documentId}'. " +
                                $"Elapsed time: {stopwatch.ElapsedMilliseconds} ms .");
                return processResult;
            }
            catch (Exception ex)
            {
                stopwatch.Stop();
                _logger.Error($"[AddOrUpdateContent] An error occured while adding/updating item with ID: '{crawlData.InternalId.Id}', URL: '{crawlData.Url}'. " +
                   $"Document Id: '{documentId}'. Elapsed time: {stopwatch.ElapsedMilliseconds} ms .");
                _logger.Error($"[AddOrUpdateContent] Error message: {ex}");
                throw;
            }
        }

        /// <summary>
        /// Mappings are pushed on every call and before indexing, so vector fields are mapped
        /// before documents carrying them arrive.
        /// </summary>
        protected override BulkResponse IndexBatchItems(CrawlItemData[] items, int maxTextSize, string documentId)
        {
            var totalElapsed = Stopwatch.StartNew();
            _logger.Debug($"[IndexBatchItems] Start processing. Document ID: {documentId}");
            try
            {
                // Only schema fields with target-specific parameters can produce a mapping.
                var targetSpecificProperties = _elasticMapping.Where(x => x.Value.TargetSpecificParameters is not null).ToList();
                if (targetSpecificProperties.Any())
                {
                    var mappingRequest = new ElasticPutMappingRequest
                    {
                        Properties = new Dictionary<string, MappingProperties>()
                    };

                    var advancedDictionary = new Dictionary<string, object>();
                    foreach (var metadata in targetSpecificProperties)
                    {
                        var metadataValue = metadata.Value;
                        MappingProperties current = null;
                        // A field produces a mapping only if its parameters are the OpenSearch
                        // kind and it is marked as a vector field.
                        if (metadataValue.TargetSpecificParameters is AwsOpenSearchSpecificMetadataParameters openSearchSpecificParameters && openSearchSpecificParameters.IsVectorField)
                        {
                            // User-supplied JSON takes priority over the generated knn_vector
                            // mapping; the two kinds are sent in separate requests below.
                            if (openSearchSpecificParameters.EnableAdvancedSettings && !string.IsNullOrWhiteSpace(openSearchSpecificParameters.AdvancedSettings))
                            {
                                ElasticOpensearchCommon.SetFieldMappingIfAvailable(openSearchSpecificParameters.AdvancedSettings, metadata.Key, advancedDictionary);
                            }
                            else
                            {
                                current = GetOpenSearchMapping(openSearchSpecificParameters);
                            }
                        }
                        if (current is not null)
                        {
                            mappingRequest.Properties[metadata.Key] = current;
                        }
                    }
                    // Each request is sent only when it has at least one field.
                    if (mappingRequest.Properties.Count > 0)
                        _elasticIndexManager.PUTMappings(mappingRequest);
                    if (advancedDictionary.Count > 0)
                    {
                        // Sends a body of the form {"properties":{"<field>":...}}.
                        var json = JsonConvert.SerializeObject(new { properties = advancedDictionary }, Newtonsoft.Json.Formatting.None);
                        _elasticIndexManager.PutMappingsAsJson(json);
                    }
                    
                }
                // escbase_fulltextcontent is the field that receives the combined full text.
                var indexObjects = _elasticObjectBuilder.BuildElasticObjects(items, documentId, _elasticMapping, "escbase_fulltextcontent", maxTextSize);
                var document = new BulkRequest
                {
                    BulkDescriptors = indexObjects
                };

                _logger.Debug($"[IndexBatchItems] Sending bulk request. Document ID: {documentId}");
                // Descriptors are sent in pages of up to _batchPageSize (500).
                var response = _elasticIndexManager.IndexBulkDocuments(document, batchSize: _batchPageSize);
                _logger.Debug($"[IndexBatchItems] Bulk indexing completed successfully. Document ID: {documentId}");
                return response;
            }
            catch (Exception ex)
            {
                // Logs and rethrows; the finally block records the elapsed time whether indexing
                // succeeded or failed.
                _logger.Error($"[IndexBatchItems] Error occurred. Document ID: {documentId}. Message: {ex.Message}", ex);
                throw;
            }
            finally
            {
                totalElapsed.Stop();
                _logger.Info($"[IndexBatchItems] Processing completed. Document ID: {documentId}. Execution time: {totalElapsed.ElapsedMilliseconds} ms.");
            }
        }
        /// <summary>
        /// Builds an indexed knn_vector field whose dimension, algorithm name and engine come from
        /// the field's OpenSearch settings.
        /// </summary>
        private MappingProperties GetOpenSearchMapping(AwsOpenSearchSpecificMetadataParameters targetSpecificConfig)
        {
            MappingProperties current;
            current = new MappingProperties()
            {
                Type = "knn_vector",
                Dimension = targetSpecificConfig.Dimensions,
                Index = true,
                Method = new Dictionary<string, object>()
                {
                    { "name",targetSpecificConfig.Algorithm },
                    { "engine",targetSpecificConfig.EngineType }
                }
            };
            return current;
        }
        #endregion
        #region ContentTarget Diagnostics

        /// <summary>
        /// An empty input returns an empty list without running the base checks.
        /// </summary>
        public override List<string> MetadataDiagnostics(MetadataField[] metadataFields)
        {
            _logger.Debug("MetadataDiagnostics for Elastic target started. Diagnosing {0} fields.", metadataFields.Count());
            List<string> diagnostics = new List<string>();
            if (metadataFields.Length == 0)
                return diagnostics;

            // more generic logic applies here
            diagnostics.AddRange(base.MetadataDiagnostics(metadataFields));

            // check number of metadata fields per target index
            int maxMetadataFields = _batchPageSize;
            // Counts only active fields with at least one of the four index flags; 500 such fields
            // triggers the message, 499 does not.
            var metadataCount = metadataFields.Where(md =>
                md.IsActive &&
                (md.IsRefinable || md.IsRetrievable || md.IsSearchable || md.IsSortable)).Count();
            if (metadataCount >= maxMetadataFields)
            {
                diagnostics.Add($"You are trying to create a schema with {metadataCount} fields." +
                    $" You can't have more than {maxMetadataFields} metadata fields in your Content. Please reduce the number of fields:" +
                    " you can either delete or make inactive any field that you don't need to push in Elastic Search."
                    );
            }
            // Flags active vector fields whose type is not "Numeric", compared ignoring case.
            var invalidVectorfieldsCount = metadataFields.Where(md => md.IsActive && (md.TargetSpecificParameters as AwsOpenSearchSpecificMetadataParameters)?.IsVectorField == true 
                    && md.Type.ToLower() != ("Numeric").ToLower()
                    ).Count();
            if(invalidVectorfieldsCount > 0)
            {
                diagnostics.Add($"There are {invalidVectorfieldsCount} metadata properties that are not Numeric, but marked as vector fields. " +
                    $"Make sure to create vector metadata properties with data type as Numeric.");

            }
            return diagnostics;
        }
        #endregion
    }
}
