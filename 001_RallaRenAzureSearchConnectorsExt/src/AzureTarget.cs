/*
 * Connects the crawl pipeline to an Azure Search index. The constructor builds an index manager
 * and a mapping manager from the content item's login, password, index name and settings, and the
 * overridden methods send their index work through these two managers. Crawl items are turned into
 * Azure index items by AzureCrawlItemTranslator and sent through the index manager. The
 * per-document results are then matched back to input items by key and become ProcessResult
 * values. MetadataDiagnostics and GetIndexName check the schema and shape the index name before
 * indexing. The constructor also replaces the shared AzureSearchContext.Logger, which the other
 * methods log through.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using RallaRen.AzureSearch.Common;
using RallaRen.AzureSearch.Indexing;
using DorbeRex.Search.Common;
using DorbeRex.Search.DataAccess;
using DorbeRex.Search.Logging;
using DorbeRex.Toolkit.Common;

namespace RallaRen.AzureSearch.ConnectorsExtension
{
    /// <summary>
    /// Each instance serves the one target given by the content item's DestinationId, and both
    /// managers built in the constructor are reused by every later call.
    /// </summary>
    public class AzureTarget : DestinationBase
    {
        private static ILogger _logger = LogManager.GetLogger(typeof(AzureTarget));
        private int _targetId;
        private AzureIndexManager _indexManager;
        private AzureMappingManager _mappingManager;
        private int _connectionBatchSize;
        private readonly string _azureAnalyzerName;

        public AzureTarget(ContentItem contentItem, IDalServiceFactory dalServiceFactory) : base(contentItem, dalServiceFactory)
        {
            // Set before the try so the catch below can log through it, and it replaces the
            // context logger for all of AzureSearchContext, not just this instance.
            AzureSearchContext.Logger = new AzureTargetLogger();
            _targetId = _contentItem.DestinationId;
            // Both casts require TargetSpecificParameters to be
            // AzureSearchSpecificContentParameters. Any other type throws InvalidCastException
            // here, outside the try, so construction fails instead of being logged.
            _connectionBatchSize = ((AzureSearchSpecificContentParameters)contentItem.TargetSpecificParameters).AzureIndexingBatchSize;
            _azureAnalyzerName = ((SpecificParameters)(AzureSearchSpecificContentParameters)contentItem.TargetSpecificParameters).SelectedAnalyzer;

            try
            {
                using (new LoggingScope($"AzureTarget.Init(target id: {_targetId})"))
                {
                    _indexManager = new AzureIndexManager(Login, Password, _contentItem.TargetIndex, CustomFields.customText1, _connectionBatchSize);
                    // Only the titles of active fields flagged for full-text indexing reach the
                    // mapping manager.
                    _mappingManager = new AzureMappingManager(Login, Password, _contentItem.TargetIndex, CustomFields.customText1, _metadataSchema.Where(i => i.IsActive && i.IsFullTextIndex).Select(x => x.Title));
                }
            }
            catch (Exception ex)
            {
                // The error is logged and not rethrown, so the object still exists with whichever
                // manager was not built left null; if the index manager fails, the mapping manager
                // is never attempted.
                AzureSearchContext.Logger.Error("AzureTarget.Init failed", ex);
            }
        }

        /// <summary>
        /// Leaves both managers null and does not set the context logger.
        /// </summary>
        public AzureTarget() { }

        public override void Init()
        {
            // Creates the Azure index through the manager built by the other constructor, so it
            // depends on that construction having succeeded.
            _indexManager.CreateIndex();
        }

        public override iDestinationUIDiscoveryInfo GetUIDiscoveryInfo()
        {
            // Starts from the base settings and changes only what follows. The three permission
            // options are turned off, the login fields are relabelled for the search service name
            // and admin key, and the first text parameter asks for a DNS suffix.
            var result = base.GetUIDiscoveryInfo();

            result.allowADOption = false;
            result.allowEveryoneOption = false;
            result.allowNativeOption = false;
            result.Login = true;
            result.LoginDesc = "Enter the name of search service created under Azure and the primary or secondary admin key with access to this search service";
            result.LoginPrompt = "Search Service Name";
            result.TextParam1 = true;
            result.TextParam1Desc = "Custom DNS suffix to use when connecting to Azure Search Service. This parameter is not needed for the public Azure cloud, just for custom one used by Government for example.";
            result.TextParam1Prompt = "DNS Suffix";
            return result;
        }

        public override void SyncMetadata(MetadataField[] metadataFields)
        {
            // A null or empty array is a logged no-op, so no index update is sent.
            if (metadataFields == null || metadataFields.Length == 0)
            {
                AzureSearchContext.Logger.Info("AzureTarget.SyncMetadata received empty collection of metadata fields.");
                return;
            }

            try
            {
                using (new LoggingScope($"AzureTarget.SyncMetadata (metadata fields length: {metadataFields.Length})"))
                {
                    // Only active fields with at least one of the four capability flags become
                    // index fields.
                    var azureIndexFields = QueryAzureIndexFields(metadataFields, _azureAnalyzerName);

                    // On every sync that gets this far, a fixed searchable full-text content field
                    // is appended with the analyzer from the content parameters, so the index has
                    // it even when no metadata field is searchable.
                    azureIndexFields.Add(new AzureIndexField
                    {
                        Name = "escbase_fulltextcontent",
                        IsActive = true,
                        Type = "text",
                        IsMultiValue = false,
                        FullTextIndex = true,
                        IsSearchable = true,
                        Analyzer = _azureAnalyzerName
                    });

                    _indexManager.UpdateIndexFields(azureIndexFields);
                }
            }
            catch (Exception ex)
            {
                // Any failure is logged, then rethrown wrapped in a new Exception whose message
                // asks for a content reset, with the original as inner exception.
                AzureSearchContext.Logger.Error($"AzureTarget.SyncMetadata failed. Please run the target content reset job before synchonizing metadata.", ex);
                throw new Exception($"AzureTarget.SyncMetadata failed. Please run the target content reset task before sync.", ex);
            }
        }

        public List<AzureIndexField> QueryAzureIndexFields(MetadataField[] metadataFields, string analyzerName)
        {
            // An active field with only IsRetrievable set is kept, while an inactive searchable
            // field is dropped; each kept field is translated with the given analyzer.
            var azureIndexFields = metadataFields
                .Where(field => field.IsActive && (field.IsRefinable || field.IsRetrievable || field.IsSearchable || field.IsSortable))
                .Select(field => MetadataFieldTranslator.Translate(field, analyzerName))
                .ToList();

            return azureIndexFields;
        }

        public override List<string> MetadataDiagnostics(MetadataField[] metadataFields)
        {
            // Count() runs before the length check, so metadataFields must not be null.
            _logger.Debug("MetadataDiagnostics for Azure target started. Diagnosing {0} fields.", metadataFields.Count());

            var result = new List<string>();

            if (metadataFields.Length == 0)
            {
                return result;
            }

            // Base-class messages come first, then the Azure-specific ones in the order of the
            // checks below.
            result.AddRange(base.MetadataDiagnostics(metadataFields));
            /// check the number of metadata fields

            int maxNumberOfMetadata = 1000;
            // Uses the same filter as QueryAzureIndexFields; a count of 1000 or more adds the
            // message, so 999 is the most accepted.
            var numberOfMetadata = metadataFields.Where(
                metadata => metadata.IsActive &&
                           (metadata.IsRefinable || metadata.IsRetrievable ||
                            metadata.IsSearchable || metadata.IsSortable)).Count();
            if (numberOfMetadata >= maxNumberOfMetadata)
            {
                result.Add(
                    $"You are trying to create a schema with {numberOfMetadata} fields. You can't have more " +
                    $"than 999 metadata fields in your Content. Please reduce the number of fields: you can either " +
                    @"delete or make inactive any field that you don't need to push in Azure Search.");
            }
            // Check if metadata fields are Vector and not numeric
            var numberOfVectorMetadataWithNonNumericDatatype = metadataFields.Where(
                md => (md.IsActive && md.TargetSpecificParameters is AzureSearchSpecificMetadataParameters &&
                       ((AzureSearchSpecificMetadataParameters)md.TargetSpecificParameters).IsVectorField &&
                       (!md.Type.ToLower().Equals("Numeric".ToLower())))).Count();
            // Vector checks only look at active fields whose parameters are
            // AzureSearchSpecificMetadataParameters with IsVectorField set. The type comparison
            // lower-cases both sides, so "NUMERIC" and "numeric" both pass.
            if (numberOfVectorMetadataWithNonNumericDatatype > 0)
                result.Add(
                    $"There are {numberOfVectorMetadataWithNonNumericDatatype} metadata properties that are not Numeric" +
                    $", but marked as vector fields. Make sure to create vector metadata properties with data type as Numeric.");

            // Check if vector metadata is searchable
            var numberOfVectorAndNonSearchableMetadata = metadataFields.Where(
                md => (md.IsActive && md.TargetSpecificParameters is AzureSearchSpecificMetadataParameters &&
                       ((AzureSearchSpecificMetadataParameters)md.TargetSpecificParameters).IsVectorField &&
                       (!md.IsSearchable))).Count();
            // Each vector check counts on its own, so one vector field that is neither searchable
            // nor free of refinable or sortable can add both messages.
            if (numberOfVectorAndNonSearchableMetadata > 0)
                result.Add(
                    $"There are {numberOfVectorAndNonSearchableMetadata} metadata properties which are vector fields" +
                    " but are not searchable. Azure target does not support vector fields which are not searchable. Make sure to enable IsSearchable for those properties.");
            // Check if vector metadata is sortable or refinable
            var numberOfVectorSearchableRefinableMetadata = metadataFields.Where(
                md => (md.IsActive && md.TargetSpecificParameters is AzureSearchSpecificMetadataParameters &&
                       ((AzureSearchSpecificMetadataParameters)md.TargetSpecificParameters).IsVectorField &&
                       (md.IsRefinable || md.IsSortable))).Count();
            if (numberOfVectorSearchableRefinableMetadata > 0)
                result.Add(
                    $"There are {numberOfVectorSearchableRefinableMetadata} metadata properties which are vector fields" +
                    " but are refinable/ sortable. Azure target does not support vector fields which are refinable or sortable. Make sure to disable IsRefinable and IsSortable for those properties.");
            // Non-string properties are searchable
            var numberOfNonStringSearchableMetadata = metadataFields.Where(
                metadata => (metadata.IsActive && (metadata.Type.ToLower() != "Text".ToLower()) && metadata.IsSearchable) &&
                !((metadata.TargetSpecificParameters as AzureSearchSpecificMetadataParameters)?.IsVectorField ?? false)).Count(); // Excluding vector fields as they can be searchable but not text
            // An active searchable field whose type is not Text is counted unless its parameters
            // mark it as a vector field. Missing or other parameter objects count as not vector
            // through the ?? false.
            if (numberOfNonStringSearchableMetadata > 0)
                result.Add($"There are {numberOfNonStringSearchableMetadata} metadata properties that are not Text, but they are searchable. Azure target does not support searchable properties with a different type than Text except vector fields." +
                    $"Make sure to disable the IsSearchable option" +
                    $" for those properties.");

            // Multivalue is sortable
            var numberOfMultivalueSortableMetadata = metadataFields.Where(metadata => metadata.IsActive &&
                                                                         (metadata.IsMultiValue &&
                                                                          metadata.IsSortable)).Count();
            // Multivalue sortable fields are flagged whatever their type.
            if (numberOfMultivalueSortableMetadata > 0)
                result.Add($"There are {numberOfMultivalueSortableMetadata} metadata properties that are Multivalue" +
                           $" and also sortable. Azure target does not support this. Make sure" +
                           $" to disable the IsSortable option for" +
                           $" all Multivalue properties.");

            // check if metadata fields does not have invalid characters, we should alert the user in such case
            List<string> metadataThatHasInvalidChars = new List<string>();
            // Unlike the checks above, this loop looks at every field, active or not. The pattern
            // allows letters, digits and underscores, and * also accepts an empty name; "Doc_Id2"
            // passes while "Doc-Id" is listed.
            foreach (MetadataField field in metadataFields)
            {
                if (!Regex.IsMatch(field.Name, @"^[a-zA-Z0-9_]*$"))
                    metadataThatHasInvalidChars.Add(field.Name);
            }

            // All offending names go into a single comma-separated message.
            if (metadataThatHasInvalidChars.Count > 0)
                result.Add($"Some metadata field names contain invalid characters. ({string.Join(", ", metadataThatHasInvalidChars)})" +
                    $" Only letters, digits and underline characters are allowed.");

            return result;
        }

        public override string GetIndexName(string contentName)
        {
            _logger.Debug($"Computing Azure target index name from content title: {contentName}");

            string currentCand = contentName;

            // Keeps only ASCII letters, digits and hyphens, then strips leading and trailing hyphens.
            // Example: "My Docs! 2024" becomes "MyDocs2024".
            currentCand = string.Join("", currentCand.Where(letter => ((letter < 128 && Char.IsLetterOrDigit(letter)) || letter == '-'))).Trim(new char[] { '-' });
            // Removes hyphens at position 1 one at a time until the second character is not a
            // hyphen. "a-b-c" becomes "ab-c", and "a--b" becomes "ab" after two passes.
            while (currentCand.Length > 1 && currentCand[1] == '-')
            {
                currentCand = currentCand.Remove(1, 1);
            }
            // Replace scans left to right without rescanning its output, so "a---b" becomes "a--b"
            // on one pass and "a-b" on the next.
            while (currentCand.Contains("--"))
            {
                currentCand = currentCand.Replace("--", "-");
            }
            // Names of 128 characters or more keep their first 127. Trimming has already run, so
            // the cut can leave a trailing hyphen.
            if (currentCand.Length >= 128)
            {
                currentCand = currentCand.Substring(0, 127);
            }
            // The first four characters of a GUID string are hex digits, so an empty name becomes
            // four random characters and "a" becomes five, not repeatable between calls.
            if (currentCand.Length < 2)
            {
                string suffix = Guid.NewGuid().ToString().Substring(0, 4);
                currentCand += suffix;

                _logger.Debug($"Appended {suffix} to Azure index name. Length cannot be less than 2 characters");
            }

            // Lower-casing runs after the length checks and changes no length.
            currentCand = currentCand.ToLower();

            _logger.Debug($"Computed Azure target index name: {currentCand} from content title: {contentName}");

            return currentCand;
        }

        public override DorbeRex.Search.Common.ProcessResultWrapper AddContent(CrawlItemData[] ci, int maxTextSize, ref StringBuilder trace)
        {
            try
            {
                using (new LoggingScope($"AzureTarget.AddContent (target id: {_targetId})"))
                {
                    // The Select is lazy. Each item is translated through the mapping manager only
                    // when the index manager enumerates it, so translation errors also surface
                    // inside this try.
                    var azureIndexItems = ci.Select(cid => AzureCrawlItemTranslator.ToAzureIndexItem(cid, _mappingManager));
                    var azureIndexResults = _indexManager.IndexDocumentsAndGetResults(azureIndexItems);
                    // Results are paired with input items by key in GetProcessWrappedCrawlItems.
                    return GetProcessWrappedCrawlItems(azureIndexResults, ci);
                }
            }
            catch (Exception ex)
            {
                // Only the message is logged, then the original exception is rethrown with its
                // stack trace intact.
                AzureSearchContext.Logger.Error($"AzureTarget.AddContent failed ({ex.Message})");
                throw;
            }
        }

        public override DorbeRex.Search.Common.CrawlItem[] GetRelatedItemsToDelete(DorbeRex.Search.Common.CrawlItem[] ci)
        {
            try
            {
                AzureSearchContext.Logger.Debug($"[GetRelatedItemsToDelete] Looking up items to be deleted.");
                // The index manager turns the given remote ids into the final set of ids to
                // delete; the returned CrawlItems carry only remoteid.
                var allCrawlItemIdsToDelete = _indexManager.GetFinalIDsToDelete(ci.Select(c => c.remoteid));
                AzureSearchContext.Logger.Debug($"[GetRelatedItemsToDelete] Final items to be sent for deletion: ({string.Join(", ", allCrawlItemIdsToDelete)})");
                return allCrawlItemIdsToDelete.Select(id => new CrawlItem { remoteid = id }).ToArray();
            }
            catch (Exception ex)
            {
                AzureSearchContext.Logger.Error($"[GetRelatedItemsToDelete] Failed with exception: ({ex.Message})");
                throw;
            }
        }

        public override DorbeRex.Search.Common.ProcessResultWrapper DeleteContent(CrawlItem[] ci, ref StringBuilder trace)
        {
            try
            {
                using (new LoggingScope($"AzureTarget.DeleteContent (target id: {_targetId} item ids: {string.Join(",", ci.Select(cid => cid.remoteid))})"))
                {
                    // DeleteDocumentsByIds yields one AzureIndexingResult for the whole batch, so
                    // the wrapper holds a single ProcessResult.
                    var azureIndexResults = _indexManager.DeleteDocumentsByIds(ci.Select(c => c.remoteid));
                    return GetProcessWrappedCrawlItems(azureIndexResults, ci);
                }
            }
            catch (Exception ex)
            {
                AzureSearchContext.Logger.Error($"AzureTarget.DeleteContent failed ({ex.Message})");
                throw;
            }
        }

        public override int FlushRemoteContent(ref StringBuilder trace)
        {
            try
            {
                using (new LoggingScope($"AzureTarget.FlushRemoteContent"))
                {
                    // Drops the whole index, and returns 1 on success as a fixed value, not as a
                    // count of documents.
                    _indexManager.DeleteIndex();
                    return 1;
                }
            }
            catch (Exception ex)
            {
                AzureSearchContext.Logger.Error($"AzureTarget.FlushRemoteContent failed", ex);
                throw;
            }
        }

        public override IEnumerable<string> GetExistingChildItemIds(CrawlItemData[] ci, string parentIdPropertyName)
        {
            try
            {
                using (new LoggingScope($"AzureTarget.GetExistingChildItemIds (target id: {_targetId} item ids: {string.Join(",", ci.Select(cid => cid.TargetSpecificId))})"))
                {
                    var azureIndexItems = ci.Select(cid => AzureCrawlItemTranslator.ToAzureIndexItem(cid, _mappingManager));
                    // ToList runs the query inside the logging scope and the try, so failures are
                    // logged here. The list then serves both the log line and the caller without
                    // querying again.
                    var azureIndexResults = _indexManager.GetExistingChildItemIds(azureIndexItems, parentIdPropertyName).ToList();
                    AzureSearchContext.Logger.Debug($"[GetExistingChildItemIds] Fetched child items for original document IDs. : " + String.Join(", ", azureIndexResults));
                    return azureIndexResults;
                }
            }
            catch (Exception ex)
            {
                AzureSearchContext.Logger.Error($"[GetExistingChildItemIds] AzureTarget.GetExistingChildItemIds failed ({ex.Message})");
                throw;
            }
        }
        public override ProcessResultWrapper UpdateContent(CrawlItemData[] ci, int maxTextSize, ref StringBuilder trace)
        {
            try
            {
                using (new LoggingScope($"AzureTarget.UpdateContent (target id: {_targetId} item ids: {string.Join(",", ci.Select(cid => cid.TargetSpecificId))})"))
                {
                    var azureIndexItems = ci.Select(cid => AzureCrawlItemTranslator.ToAzureIndexItem(cid, _mappingManager));
                    AzureSearchContext.Logger.Info($"[UpdateDocuments] Indexing documents.");
                    // Updates take the same indexing call as AddContent; only the log lines
                    // differ.
                    var azureIndexResults = _indexManager.IndexDocumentsAndGetResults(azureIndexItems);
                    AzureSearchContext.Logger.Trace($"[UpdateDocuments] Update completed.");
                    return GetProcessWrappedCrawlItems(azureIndexResults, ci);
                }
            }
            catch (Exception ex)
            {
                AzureSearchContext.Logger.Error($"AzureTarget.UpdateContent failed ({ex.Message})");
                throw;
            }
        }

        /// <summary>
        /// Returns the first item, in array order, that is a child item, after overwriting its
        /// TargetSpecificId with id. Failing that, it returns the first non-child item whose id
        /// equals id, and null if there is none. With [parent "A", child] and id "X", the child
        /// gets "X" and is returned. With [parent "A"] and id "X", null is returned and the
        /// result's remote id is null.
        /// </summary>
        private static CrawlItemData GetCrawlItemDataItemById(CrawlItemData[] ci, string id)
        {
            foreach (var crawlItem in ci)
            {
                if (crawlItem.IsChildItem)
                {
                    crawlItem.TargetSpecificId = id; 
                    return crawlItem;
                }
                else if (crawlItem.TargetSpecificId == id)
                {
                    return crawlItem;
                }
            }

            return null;
        }

        /// <summary>
        /// originalDocumentId comes from the first input item. Each result is paired with an input
        /// item by its Key, and ToArray does all pairing before the wrapper is returned.
        /// </summary>
        private static ProcessResultWrapper GetProcessWrappedCrawlItems(IEnumerable<AzureIndexingResult> azureIndexResults, CrawlItemData[] ci)
        {

            return new ProcessResultWrapper
            {
                originalDocumentId = AzureCrawlItemTranslator.EnsureAndGetDocumentId(ci.FirstOrDefault()),
                pr =
                    azureIndexResults.Select(
                        air => AzureIndexingResultTranslator.Translate(air, GetCrawlItemDataItemById(ci, air.Key))).ToArray()
            };
        }

        /// <summary>
        /// Unlike the other overload, originalDocumentId is left unset here.
        /// </summary>
        private static ProcessResultWrapper GetProcessWrappedCrawlItems(AzureIndexingResult azureIndexResults, CrawlItem[] ci)
        {
            ////Single result; the remote id is taken from the 1st item of the input array
            var result = new ProcessResultWrapper();
            result.pr = new[]
            {
                AzureIndexingResultTranslator.Translate(azureIndexResults, ci.FirstOrDefault())
            };

            return result;
        }
    }

    /// <summary>
    /// Lets AzureSearchContext log through the platform logger, with each method forwarding
    /// unchanged. The logger is obtained with typeof(AzureTarget), the same type used for _logger.
    /// </summary>
    public class AzureTargetLogger : IAzureSearchLogger
    {
        private ILogger logger = LogManager.GetLogger(typeof(AzureTarget));

        public void Trace(string message)
        {
            this.logger.Trace(message);
        }

        public void Debug(string message)
        {
            this.logger.Debug(message);
        }

        public void Info(string message)
        {
            this.logger.Info(message);
        }

        public void Warn(string message)
        {
            this.logger.Warn(message);
        }

        public void Error(string message)
        {
            this.logger.Error(message);
        }

        public void Error(string message, Exception ex)
        {
            this.logger.Error(message, ex);
        }
    }
}
