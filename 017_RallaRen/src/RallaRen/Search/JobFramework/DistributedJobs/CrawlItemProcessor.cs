/*
 * Processes one distributed crawl item for a destination. Process deserializes the item's crawl
 * state and copies in the target id. It skips deletions that never reached the destination and
 * otherwise runs ProcessItem, writing either the new state or the original state back into the job
 * item. DeleteItem and ProcessItemData wrap destination calls in performance timing and convert
 * exceptions into failed result wrappers. Both then pass through HandleErrorFlagsAndMessages,
 * which records failures in ItemProcessingContext for recrawl. RetrieveSourceItem fetches raw data
 * and metadata from the crawl source and stores the resulting URL and security hashes on the
 * state.
 */
using System;
using System.Collections.Generic;
using DorbeRex.Search.Common;
using DorbeRex.Search.Common.Crawl;
using DorbeRex.Search.Common.Targets;
using Search.Performance;
using DorbeRex.Search.DataAccess;
using DorbeRex.Search.DataAccess.DbImpl;
using DorbeRex.Search.Logging;
using DorbeRex.Search.EnrichmentPipeline;
using DorbeRex.Search.Service.Interfaces;
using DorbeRex.Toolkit.Common;
using DorbeRex.Toolkit.Common.Crawl;
using FetchTypeFlags = DorbeRex.Search.Service.Interfaces.V4.FetchTypeFlags;

namespace RallaRen.Search.JobFramework.DistributedJobs
{
    public partial class CrawlItemProcessor : IItemProcessor
    {
        private readonly IDalServiceFactory _dalServiceFactory;
        private readonly IIndexableCrawlSource _crawlSource;
        private readonly IDestination _destination;
        private readonly DestinationSyncDistributedJobData _jobData;
        /// <summary>
        /// Read from the registry once per processor instance; 5 when the setting cannot be read.
        /// </summary>
        private readonly int _maxTryCount;
        private static readonly ILogger _logger = LogManager.GetLogger(typeof(CrawlItemProcessor));
        private IEnrichmentPipelineUtils _enrichmentPipleineUtils;

        public CrawlItemProcessor(DestinationSyncDistributedJobData jobData)
        {
            _jobData = jobData;
            _dalServiceFactory = jobData.DalFactory;
            _crawlSource = jobData.CrawlSource;
            _destination = jobData.Destination;
            _maxTryCount = GetPermanentChangelogMaxTryCount();
            _enrichmentPipleineUtils = new EnrichmentPipelineUtils(_crawlSource.GetExecutionContext());
        }

        /// <summary>
        /// This processor reports no failure-independent items.
        /// </summary>
        public List<DistributedJobItem> FailureIndependentItems => null;

        public List<DistributedJobItem> Process(DistributedJobItem jobItem)
        {

            // Only non-folder items are accepted; folders fail immediately with ArgumentException.
            if (jobItem.IsFolder)
            {
                throw new ArgumentException("The processor does not support folder objects", "jobItem");
            }
                
            // The job item's TargetId overrides the serialized one, so state reflects the item's
            // current destination id.
            var state = (ItemState)CrawlItemState.Deserialize(jobItem.Data);
            state.TargetId = jobItem.TargetId;

            // Deleted items with no destination id are marked skipped and jobItem.Data is left
            // unchanged.
            if (state.IsDeleted && string.IsNullOrEmpty(state.TargetId))
            {
                _logger.Debug($"Item with id '{state.Id}' marked as deleted, but does not exist in items table. It will be skipped");
                state.DeleteSkipped = true;
            }
            else 
            {
                ItemProcessingResult result = null;
                try
                {
                    result = ProcessItem(state);
                }
                catch
                {
                    // On an exception the input state is written back before rethrowing, so the
                    // item keeps its pre-processing state.
                    jobItem.Data = state.Serialize();
                    throw;
                }

                // Only a result without an error commits NewState; otherwise the original state is
                // kept and the item is marked failed with the error in its status message.
                if (result.Error == null)
                {
                    jobItem.Data = result.NewState.Serialize();
                }
                else
                {
                    jobItem.Data = state.Serialize();
                    jobItem.IsFailed = true;
                    jobItem.StatusMessage = $"Item processing failed with an error: {result.Error}. See logs for more details.";
                }
            }

            // Always an empty list: processing one item never produces further job items.
            return new List<DistributedJobItem>();
        }

        /// <summary>
        /// Deletes the item's content at the destination by its remote id; an item with no TargetId
        /// is marked skipped without calling the destination.
        /// </summary>
        private ItemProcessingResult DeleteItem(ItemState state)
        {
            //item deleted, but not in destination
            if (string.IsNullOrEmpty(state.TargetId))
            {
                state.DeleteSkipped = true;
                return new ItemProcessingResult{NewState = state};
            }

            ProcessResultWrapper result = null;
            using (new CrawlPerformanceData(CrawlPerformanceDataType.ConnectorMethodInvocation))
            {
                try
                {
                    result = _destination.DeleteContent(new[]{new CrawlItem{remoteid = state.TargetId}});
                }
                catch (Exception exc)
                {
                    // An exception is converted into a wrapper shaped like a destination failure,
                    // with one failed ProcessResult, so the same error handling and result
                    // construction apply.
                    result = new ProcessResultWrapper();
                    result.errorFlag = true;
                    result.errorMSG = exc.Message;
                    result.pr = new ProcessResult[]{new ProcessResult{errorFlag = true}};
                    result.trace = "";
                }
                
                HandleErrorFlagsAndMessages(result);
            }
            return DestinationResultsHelper.ConstructProcessingResult(null, result, state);
        }

        /// <summary>
        /// Runs the given destination action on a single-element array, limited by the content
        /// source's MaxTextSize; exceptions become a failed wrapper as in DeleteItem.
        /// </summary>
        public ItemProcessingResult ProcessItemData(CrawlItemData crawlItemData, ItemState state, Func<CrawlItemData[], int, ProcessResultWrapper> crawlItemDataAction)
        {
            ProcessResultWrapper result = null;
            _logger.Debug("Running 'crawlItemDataAction' for Item with crawl url:'" + crawlItemData.CrawlUrl + "'");
            using (new CrawlPerformanceData(CrawlPerformanceDataType.ConnectorMethodInvocation))
            {

                try
                {

                    result = crawlItemDataAction(new[] {crawlItemData}, _jobData.ContentSourceItem.MaxTextSize);
                }
                catch (Exception exc)
                {
                    result = new ProcessResultWrapper();
                    result.errorFlag = true;
                    result.errorMSG = exc.Message;
                    result.pr = new ProcessResult[] {new ProcessResult {errorFlag = true}};
                    result.trace = "";
                }

                HandleErrorFlagsAndMessages(result);
            }
            return DestinationResultsHelper.ConstructProcessingResult(crawlItemData, result, state);
        }

        /// <summary>
        /// Promotes the first ProcessResult's failure to the wrapper, fills a missing message from
        /// that entry, and records the error with a recrawl request. Example: errorFlag false,
        /// pr[0].errorFlag true and pr[0].errorMSG "x" gives errorFlag true, errorMSG "x", and a
        /// Target error "x" added to the context.
        /// </summary>
        private void HandleErrorFlagsAndMessages(ProcessResultWrapper targetResult)
        {
            if (targetResult.pr?.Length > 0 && targetResult.pr[0]?.errorFlag == true)
            {
                targetResult.errorFlag = true;
            }

            if (targetResult.errorFlag == true)
            {
                if (string.IsNullOrEmpty(targetResult.errorMSG) && targetResult.pr?.Length > 0 && targetResult.pr[0] != null)
                    targetResult.errorMSG = targetResult.pr[0].errorMSG;

                ItemProcessingContext.AddErrorAndRecrawl(Source.Target, targetResult.errorMSG, "");
            }
        }

        /// <summary>
        /// Builds an unencoded target crawl URL from the content source and the state's ids and
        /// extension, with site "default".
        /// </summary>
        private string BuildCrawlUrl(ItemState state)
        {
            var builder = new CrawlUrlBuilder
            {
                ContentId = _jobData.ContentSourceItem.Id,
                ContentType = _jobData.ContentSourceItem.ContentType,
                Extension = state.Extension,
                FolderId = state.FolderId,
                FolderSubId = state.FolderSubId,
                Id = state.Id,
                Site = "default",
                SubId = state.SubId,
                Type = "target"
            };
            return builder.ToString(encode: false);
        }

        private CrawlItemData RetrieveSourceItem(ItemState state)
        {
            var builder = new CrawlUrlBuilder
            {
                ContentId = _jobData.ContentSourceItem.Id,
                ContentType = _jobData.ContentSourceItem.ContentType,
                Extension = "SPW",
                FolderId = state.FolderId,
                FolderSubId = state.FolderSubId,
                Id = state.Id,
                Site = "default",
                SubId = state.SubId,
                Type = "target"
            };

            // The URL passed to the crawl source is encoded only when ids are case sensitive,
            // while state.Url always stores the unencoded form.
            var isIdCaseSensitive = _jobData.ContentSourceItem.IsIdCaseSensitive;
            var stateCrawlUrl = builder.ToString(encode: isIdCaseSensitive);

            state.Url = builder.ToString(encode: false);

            var flags = FetchTypeFlags.RawData | FetchTypeFlags.Metadata;
            // The member and group hashes of the item's security are kept on the state.
            var data = _crawlSource.GetItemData(state.Id, state.SubId, state.FolderId, state.FolderSubId, state.Extension,
                _jobData.IsIncremental, false, flags, stateCrawlUrl, out var membersHash, out var groupsHash);
            state.MembersHash = membersHash;
            state.GroupHash = groupsHash;
            // A forced recrawl from annotation adds a warning with a recrawl request, but the
            // fetched data is still returned and used.
            if (data.AnnotationForceRecrawl.HasValue && data.AnnotationForceRecrawl.Value)
            {
                _logger.Debug("Content Enrichment Re-Crawl Requested");
                ItemProcessingContext.AddWarningAndRecrawl(Source.ContentEnrichment, "Offline Processing Re-Crawl Requested", "");
            }

            return data;
        }

        private static int GetPermanentChangelogMaxTryCount()
        {
            const int defaultValue = 5;
            var value = defaultValue;
            const string registryPath = "SOFTWARE\\RallaRen\\Connectivity Hub";
            const string settingName = "PermanentChangelogMaxTryCount";

            try
            {
                // If the key does not exist, OpenSubKey returns null and the resulting exception
                // is caught below. A missing value yields defaultValue, and a non-integer value
                // makes Convert throw, which also leaves the default.
                using (var regKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(registryPath))
                {
                    value = Convert.ToInt32(regKey.GetValue(settingName, defaultValue));
                    _logger.Debug("Successfully read {0} setting from registry. The value is: {1}.", settingName, value);
                }
            }
            catch (Exception ex)
            {
                _logger.Warn($"Couldn't read {settingName} setting from the registry. Fall back to default value: {defaultValue}. Error: {ex}.");
            }

            return value;
        }

        /// <summary>
        /// Replaces the pipeline utils created in the constructor from the crawl source's execution
        /// context.
        /// </summary>
        public void SetEnrichmentPipelineUtils(IEnrichmentPipelineUtils utils)
        {
            _enrichmentPipleineUtils = utils;
        }
    }
}
