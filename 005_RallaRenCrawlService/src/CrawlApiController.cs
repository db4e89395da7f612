/*
 * Serves the crawl HTTP API: a ping that reports the host machine name, and an HMAC-authenticated
 * POST that processes one crawl job item and returns it with any child items it produced. Each
 * POST looks up a per-job CrawlJobContext, caching it in MemoryCache and rebuilding it when the
 * shared expiration checker reports it stale. It then runs the item through a processor inside a
 * timed block, and turns any failure into an error plus recrawl on the static
 * ItemProcessingContext. Afterwards it writes errors, warnings, recrawl reason and processing time
 * back into the item's serialized state and sets its status. Performance counters are fed from the
 * global CrawlPerformanceData, which is reset at the start of each item.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.Caching;
using System.Text;
using System.Threading;
using System.Web.Http;
using RallaRen.Search.JobFramework.CrawlJobs;
using RallaRen.Search.Security.HMAC;
using DorbeRex.Search.EnrichmentPipeline;
using Search.Performance;
using DorbeRex.Search.DataAccess;
using DorbeRex.Search.DataAccess.DbImpl;
using DorbeRex.Search.DataAccess.Providers;
using DorbeRex.Search.Logging;

namespace RallaRen.CrawlService
{
    /// <summary>
    /// CRAWL API CONTROLLER.
    /// Provides CrawlAPI web service methods.
    /// </summary>
    public class CrawlApiController : ApiController
    {
        /// <summary>
        /// The logger.
        /// </summary>
        private static readonly ILogger _logger = LogManager.GetLogger(typeof(CrawlApiController));

        /// <summary>
        /// CrawlJobContext expiration checker.
        /// </summary>
        private static CrawlJobContextExpirationChecker _crawlJobContextExpirationChecker;

        /// <summary>
        /// The crawl job context expiration checker sync.
        /// </summary>
        private static object _crawlJobContextExpirationCheckerSync = new object();

        /// <summary>
        /// The performance counter wrapper.
        /// </summary>
        private static IPerformanceCounterWrapper _performanceCounterWrapper = new PerformanceCounterWrapper();

        /// <summary>
        /// Item processor factory.
        /// </summary>
        private static readonly IItemProcessorFactory _itemProcessorFactory = new DestinationSyncItemProcessorFactory();
        
        /// <summary>
        /// The dal service factory.
        /// </summary>
        private readonly IDalServiceFactory _dalServiceFactory;

        /// <summary>
        /// Initializes a new instance of the <see cref="CrawlApiController" /> class.
        /// </summary>
        public CrawlApiController()
        {
            // Each controller instance builds its own DAL factory from the configuration database
            // connection string in app settings.
            var commonKey = System.Configuration.ConfigurationManager.AppSettings["ConfigurationDatabaseConnectionString"];
            this._dalServiceFactory = new SecuredDalServiceFactory(commonKey);

           
            // Double-checked locking creates the checker once per process, and the checker starts
            // its own background thread when constructed. Later controllers skip the lock once the
            // field is set, and the checker keeps the factory of the controller that created it.
            if (_crawlJobContextExpirationChecker == null)
            {
               lock(_crawlJobContextExpirationCheckerSync)
                {
                    if (_crawlJobContextExpirationChecker == null)
                    {
                        _crawlJobContextExpirationChecker = new CrawlJobContextExpirationChecker(this._dalServiceFactory);
                    }
                }
            }
            
        }

        /// <summary>
        /// Pings is the service available.
        /// </summary>
        /// <returns></returns>
        [HttpGet]
        public System.Net.Http.HttpResponseMessage Ping()
        {
            // Returns the host's machine name as UTF-8 plain text, so a caller can tell which
            // server answered.
            return new System.Net.Http.HttpResponseMessage()
            {
                StatusCode = System.Net.HttpStatusCode.OK,
                Content = new System.Net.Http.StringContent(System.Environment.MachineName, Encoding.UTF8, "text/plain")
            };
        }

        /// <summary>
        /// ProcessItem method is used for processing a single item from http API, rather than ftp file.
        /// </summary>
        /// <param name="itemProcessingParameters"></param>
        /// <param name="cancellationToken"> </param>
        /// <returns></returns>
        /// <exception cref="Exception">
        /// </exception>
        [HttpPost]
        [RallaRen.Search.Security.HMAC.HMACAuthentication]
        public ProcessCrawlItemResult ProcessItem([FromBody] ItemProcessingParameters itemProcessingParameters, CancellationToken cancellationToken)
        {
            // Read before the try so that both outer catch blocks can log the item id.
            var crawlJobItem = itemProcessingParameters.CrawlJobItem;

            try
            {
                Stopwatch stopwatch = Stopwatch.StartNew();
                _logger.Info(string.Format("Start to process item {0} from job {1}", crawlJobItem.ItemId, crawlJobItem.JobHistoryId));
                // The context is shared by all items of the same job history until it expires or
                // is found stale.
                var crawlJobContext = GetCrawlJobContext(itemProcessingParameters);

                var crawlJobService = this._dalServiceFactory.GetCrawlJobService(crawlJobContext.CacheDatabaseConnectionItem.ConnectionString);

                // Reset globals
                CrawlPerformanceData.Reset();

                // Makes later log calls carry this job's logging context.
                LoggingContext.SetCurrent(crawlJobContext.LoggingContext);

                List<CrawlJobItem> childrenCrawlJobItems = null;
                IItemProcessor itemProcessor = null;
                List<ItemProcessingContext.Message> errors = null;

                // Failures inside this block are recorded on ItemProcessingContext instead of
                // being thrown, so the finally block and status logic below still run.
                try
                {
                    if (_performanceCounterWrapper.AddJob(itemProcessingParameters.ContentId, crawlJobContext.ContentItem.Title))
                    {
                        _performanceCounterWrapper.ResetJobSpecificCounters(crawlJobContext.ContentItem.Id);
                    }

                    using (var totalTime = new CrawlPerformanceData(CrawlPerformanceDataType.TotalTime))
                    {
                        // Must run before processing so errors, warnings and the recrawl reason
                        // read in the finally block belong to this item only.
                        ItemProcessingContext.Reset(); // Clears ItemProcessingContext data
                        ItemProcessingContext.CancellationToken = cancellationToken;

                        var crawlJobData = new CrawlJobData(
                                                            this._dalServiceFactory,
                                                            crawlJobContext.CrawlSource,
                                                            crawlJobContext.Destination,
                                                            crawlJobService,
                                                            new DestinationSyncItemProcessorFactory(),
                                                            itemProcessingParameters.JobData,
                                                            crawlJobContext.ContentItem,
                                                            crawlJobContext.DestinationItem,
                                                            crawlJobContext.CacheDatabaseConnectionItem,
                                                            crawlJobContext.ConnectionItem,
                                                            itemProcessingParameters.CrawlJobType,
                                                            crawlJobContext.PermanentChangeLogItems,
                                                            crawlJobContext.UseDeltaForIncremental);

                        // The processor is kept in the outer variable so the catch blocks can
                        // still take its failure-independent items.
                        itemProcessor = _itemProcessorFactory.GetProcessor(crawlJobData, itemProcessingParameters.CrawlJobItem, crawlJobService);

                        // The returned children are sent back to the caller in ChildCrawlJobItems.
                        childrenCrawlJobItems = itemProcessor.Process(itemProcessingParameters.CrawlJobItem);
                    }
                }
                catch (EnrichmentPipelineException e)
                {
                    // Keeps the children that do not depend on the failed work. If GetProcessor
                    // itself threw, itemProcessor is null, this becomes null, and the result gets
                    // an empty list.
                    childrenCrawlJobItems = itemProcessor?.FailureIndependentItems;
                    var errorMessagePipeline = new StringBuilder();
                    // Joins the messages of the whole inner-exception chain with " - ". For
                    // example, inner "A" wrapping inner "B" gives "A - B", while e.Message goes in
                    // as a separate argument.
                    Exception innerException = e.InnerException;
                    while (innerException != null)
                    {
                        if (errorMessagePipeline.Length > 0)
                            errorMessagePipeline.Append(" - ");
                        errorMessagePipeline.Append(innerException.Message);
                        innerException = innerException.InnerException;
                    }
                    DorbeRex.Search.DataAccess.ItemProcessingContext.AddErrorAndRecrawl(Source.ContentEnrichment, e.Message, errorMessagePipeline.ToString());
                }
                catch (Exception e)
                {
                    childrenCrawlJobItems = itemProcessor?.FailureIndependentItems;
                    // Any other exception is attributed to the connector, with no detail text.
                    DorbeRex.Search.DataAccess.ItemProcessingContext.AddErrorAndRecrawl(Source.Connector, e.Message, "");
                }
                finally
                {
                    // Update ProcessingTime counter in CrawlItemState Data
                    _logger.Info(string.Format("Processing of item {0} from job {1} is finished. Elapsed:{2}",
                        crawlJobItem.ItemId, crawlJobItem.JobHistoryId, stopwatch.Elapsed));
                    // The item's state is round-tripped through its serialized Data, so the update
                    // has to be serialized back afterwards.
                    var crawlItemState = CrawlItemState.Deserialize(itemProcessingParameters.CrawlJobItem.Data);
                    crawlItemState.RecrawlReason = ItemProcessingContext.RecrawlReason;
                    crawlItemState.Warnings = ItemProcessingContext.Warnings;
                    errors = crawlItemState.Errors = ItemProcessingContext.Errors;
                    // Adds the TotalTime figure divided by 1,000,000 with integer truncation. For
                    // example, 2,500,000 adds 2, and anything under 1,000,000 adds 0.
                    crawlItemState.ProcessingTime += (int)(CrawlPerformanceData.Get(CrawlPerformanceDataType.TotalTime) / 1000000L);
                    itemProcessingParameters.CrawlJobItem.Data = crawlItemState.Serialize();

                    // Runs in finally, so every item is counted, whether it failed or not.
                    _performanceCounterWrapper.IncrementBy(ChPerformanceCounterType.JobItemProcessed, 1, itemProcessingParameters.ContentId);

                    // Reads the same CrawlPerformanceData that was reset at the start of this
                    // call.
                    UpateCrawlPerformanceCounters(crawlJobContext.ContentItem.Id);
                }

                var result = new ProcessCrawlItemResult
                                 {
                                     CrawlJobItem = itemProcessingParameters.CrawlJobItem,
                                     ChildCrawlJobItems = childrenCrawlJobItems ?? new List<CrawlJobItem>()
                                 };

                // Errors mark only a root item, and not a cleanup request, as Failed; any other
                // item with errors still becomes Finished, or New again while it has more pages
                // (the item queue's statuses).
                if (result.CrawlJobItem.IsRootItem && !result.CrawlJobItem.IsCleanupRequest
                    && errors?.Count > 0)
                {
                    result.CrawlJobItem.Status = CrawlItemStatus.Failed;
                    // Duplicate texts appear once. For example, errors "Timeout", "Timeout",
                    // "Denied" give "Timeout, Denied".
                    result.CrawlJobItem.StatusMessage = string.Join(", ",
                                                                    errors.Select(error => error.Text).Distinct());
                }
                else if (!result.CrawlJobItem.HasMorePages)
                {
                    result.CrawlJobItem.Status = CrawlItemStatus.Finished;
                }
                else
                {
                    result.CrawlJobItem.Status = CrawlItemStatus.New;
                }

                return result;
            }
            catch (AggregateException e)
            {
                // A cancelled request is logged at info level, not as an error; the exception is
                // rethrown either way.
                if (cancellationToken.IsCancellationRequested)
                    _logger.Info(string.Format("Item processing cancelled - Item Id: {0}", crawlJobItem.ItemId));
                else
                    _logger.Error(string.Format("Item processing failed - Item Id: {0}", crawlJobItem.ItemId), e);
                // A bare throw keeps the original stack trace.
                throw;
            }
            catch (Exception e)
            {
                _logger.Error(string.Format("Item processing failed - Item Id: {0}", crawlJobItem.ItemId), e);
                throw;
            }

           
        }

        /// <summary>
        /// Gets the crawl job context.
        /// </summary>
        /// <param name="itemProcessingParameters">The item processing parameters.</param>
        /// <returns></returns>
        private CrawlJobContext GetCrawlJobContext(ItemProcessingParameters itemProcessingParameters)
        {
            // One cache entry per job history id. For example, id 42 gives the key
            // "CrawlJobContext - 42".
            var cacheKey = string.Format("CrawlJobContext - {0}", itemProcessingParameters.JobHistoryId);
            var crawlJobContext = (CrawlJobContext)MemoryCache.Default.Get(cacheKey);

            // The first check without the lock keeps the common cached case free of contention.
            // The second check inside the lock stops concurrent requests from building the same
            // context twice.
            if (crawlJobContext == null || _crawlJobContextExpirationChecker.IsCrawlJobContextExpired(crawlJobContext))
            {
                // The lock object is static and shared by all jobs, so building contexts for
                // different jobs is serialized too.
                lock (_crawlJobContextSync)
                {
                    crawlJobContext = (CrawlJobContext)MemoryCache.Default.Get(cacheKey);

                    if (crawlJobContext == null || _crawlJobContextExpirationChecker.IsCrawlJobContextExpired(crawlJobContext))
                    {
                        crawlJobContext = new CrawlJobContext(this._dalServiceFactory, itemProcessingParameters);
                        // Sliding expiration restarts on each access, so only an entry unused for
                        // an hour is dropped. A stale context is replaced by Set under the same
                        // key.
                        MemoryCache.Default.Set(cacheKey, crawlJobContext, new CacheItemPolicy { SlidingExpiration = TimeSpan.FromHours(1) });
                    }
                }
            }
            return crawlJobContext;
        }

        /// <summary>
        /// The crawl job context sync.
        /// </summary>
        private static readonly object _crawlJobContextSync = new object();

        /// <summary>
        /// Updates the crawl performance counters with current data.
        /// </summary>
        /// <param name="contentId"></param>
        private void UpateCrawlPerformanceCounters(int contentId)
        {
            // Maps each measured phase to its job-specific counter.
            var mappings = new Dictionary<CrawlPerformanceDataType, ChPerformanceCounterType>()
                               {
                                   {CrawlPerformanceDataType.ItemDetailsTime, ChPerformanceCounterType.ItemDetailsTime},
                                   {CrawlPerformanceDataType.DetailsTime, ChPerformanceCounterType.DetailsTime},
                                   {CrawlPerformanceDataType.DataConversionTime, ChPerformanceCounterType.DataConversionTime},
                                   {CrawlPerformanceDataType.DownloadTime, ChPerformanceCounterType.DownloadTime},
                                   {CrawlPerformanceDataType.PipelineTime, ChPerformanceCounterType.PipelineTime}
                               };

            foreach (var mapping in mappings)
            {
                var value = CrawlPerformanceData.Get(mapping.Key);
                // Phases with no recorded value leave their counter untouched.
                if (value > 0)
                    _performanceCounterWrapper.IncrementBy(mapping.Value, value, contentId);
            }

            // Time not covered by the five measured phases. For example, a total of 100 with
            // phases 20, 10, 30, 15 and 0 gives 25.
            var otherTime = CrawlPerformanceData.Get(CrawlPerformanceDataType.TotalTime)
                - CrawlPerformanceData.Get(CrawlPerformanceDataType.DataConversionTime)
                - CrawlPerformanceData.Get(CrawlPerformanceDataType.DetailsTime)
                - CrawlPerformanceData.Get(CrawlPerformanceDataType.DownloadTime)
                - CrawlPerformanceData.Get(CrawlPerformanceDataType.ItemDetailsTime)
                - CrawlPerformanceData.Get(CrawlPerformanceDataType.PipelineTime);

            // Unlike the phase counters, this one is incremented even when the value is zero or
            // below.
            _performanceCounterWrapper.IncrementBy(ChPerformanceCounterType.OtherTime, otherTime, contentId);
        }
    }
}
