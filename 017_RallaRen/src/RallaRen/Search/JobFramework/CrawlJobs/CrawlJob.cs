using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using RallaRen.Search.JobFramework.CommonJobs;
using DorbeRex.Search.DataAccess;
using DorbeRex.Search.Logging;
using DorbeRex.Toolkit.Common.Crawl;

namespace RallaRen.Search.JobFramework.CrawlJobs
{
    /// <summary>
    /// Crawls one content source into its destination: seeds the item queue with the root item,
    /// then hands batches of queued items to the crawl service and writes each result (and the
    /// child items it found) back to the queue until the queue reports no more items.
    /// The scheduler sets the queue, crawl-service client, destination factory, batch sizes and
    /// settings cache before Run.
    /// </summary>
    public class CrawlJob : ContentSpecificJob
    {
        private static readonly ILogger _logger = LogManager.GetLogger(typeof(CrawlJob));

        private readonly CrawlJobType _crawlJobType;
        private readonly object _queueSync = new object();
        private int _processedItems;
        private int _failedItems;

        public CrawlJob(IDalServiceFactory dalServiceFactory) : this(dalServiceFactory, CrawlJobType.Full)
        {
        }

        protected CrawlJob(IDalServiceFactory dalServiceFactory, CrawlJobType crawlJobType) : base(dalServiceFactory, true)
        {
            _crawlJobType = crawlJobType;
            MinBatchSize = 1;
            MaxBatchSize = 1;
        }

        /// <summary>
        /// Shared by every crawl job of the process; set once when the scheduler starts.
        /// </summary>
        public static global::Search.Performance.IPerformanceCounterWrapper PerformanceCounterWrapper { get; set; }

        public ICrawlJobItemQueue CrawlJobItemQueue { get; set; }

        public ICrawlServiceClient CrawlServiceClient { get; set; }

        public IDestinationFactory DestinationFactory { get; set; }

        /// <summary>
        /// A new batch is fetched once fewer items than this are in flight.
        /// </summary>
        public int MinBatchSize { get; set; }

        /// <summary>
        /// Upper bound of items in flight at once.
        /// </summary>
        public int MaxBatchSize { get; set; }

        public IJobSettingsCache JobSettingsCache { get; set; }

        public override void Execute()
        {
            var jobHistoryId = JobData.JobHistoryId.Value;
            var contentItem = _dalServiceFactory.GetContentService().Get(JobData.StartOptions.ParentItemId.Value);
            var destinationItem = _dalServiceFactory.GetDestinationService().Get(contentItem.DestinationId);
            var isIncremental = _crawlJobType == CrawlJobType.Incremental;

            if (!JobData.Recovering)
            {
                // The target is initialised once per run, before any item reaches the crawl service.
                var destination = DestinationFactory.Create(destinationItem.Handler, contentItem, _dalServiceFactory);
                destination.destID = destinationItem.Id;
                destination.Init();
            }

            CrawlJobItemQueue.Init(jobHistoryId);
            if (!JobData.Recovering)
                CrawlJobItemQueue.AddRootItem(jobHistoryId, destinationItem.Id, contentItem.Id, isIncremental);

            var maxThreads = GetMaxThreads(destinationItem);
            using (var threadSlots = new SemaphoreSlim(maxThreads))
            {
                var inFlight = new List<Task>();

                while (true)
                {
                    inFlight.RemoveAll(t => t.IsCompleted);

                    if (Status == JobStatus.Stopped || _interrupted)
                        break;

                    if (Status == JobStatus.Paused)
                    {
                        WaitWhilePaused(inFlight);
                        continue;
                    }

                    if (inFlight.Count >= MinBatchSize)
                    {
                        Task.WaitAny(inFlight.ToArray(), 1000);
                        continue;
                    }

                    bool noMoreItems;
                    List<CrawlJobItem> batch;
                    lock (_queueSync)
                    {
                        batch = CrawlJobItemQueue.GetBatch(Math.Max(1, MaxBatchSize - inFlight.Count), out noMoreItems).ToList();
                    }

                    if (noMoreItems && inFlight.Count == 0)
                        break;

                    var cancellationToken = _cancellationTokenSource.Token;
                    foreach (var item in batch)
                    {
                        var crawlJobItem = item;
                        inFlight.Add(Task.Run(() =>
                        {
                            threadSlots.Wait(cancellationToken);
                            try
                            {
                                ProcessItem(crawlJobItem, contentItem, destinationItem.Id, isIncremental, cancellationToken);
                            }
                            finally
                            {
                                threadSlots.Release();
                            }
                        }, cancellationToken));
                    }

                    // Items are in flight but none are ready yet: wait for one to finish.
                    if (batch.Count == 0)
                    {
                        if (inFlight.Count > 0)
                            Task.WaitAny(inFlight.ToArray(), 1000);
                        else
                            Thread.Sleep(100);
                    }
                }

                WaitAll(inFlight);
            }

            StatusMessage = string.Format("{0} items processed, {1} failed.", _processedItems, _failedItems);
            _logger.Info("Crawl of content '{0}' finished: {1}", contentItem.Title, StatusMessage);
        }

        private int GetMaxThreads(DestinationItem destinationItem)
        {
            int maxThreads;
            if (JobSettingsCache?.MaxSyncThreadsPerDestination != null &&
                JobSettingsCache.MaxSyncThreadsPerDestination.TryGetValue(destinationItem.Id, out maxThreads) &&
                maxThreads > 0)
                return maxThreads;

            return destinationItem.MaxSyncThreads > 0 ? destinationItem.MaxSyncThreads : Environment.ProcessorCount;
        }

        /// <summary>
        /// Items cancelled by the pause stay batched; the batch is reset on resume so they are fetched again.
        /// </summary>
        private void WaitWhilePaused(List<Task> inFlight)
        {
            WaitAll(inFlight);
            inFlight.Clear();

            _pauseEndedEvent.Reset();
            if (Status == JobStatus.Paused)
                _pauseEndedEvent.WaitOne();

            if (Status == JobStatus.Running)
            {
                lock (_queueSync)
                {
                    CrawlJobItemQueue.ResetBatch();
                }
            }
        }

        private static void WaitAll(List<Task> tasks)
        {
            try
            {
                Task.WaitAll(tasks.ToArray());
            }
            catch (AggregateException)
            {
                // Cancelled items were not written back; they stay batched in the queue.
            }
        }

        private void ProcessItem(CrawlJobItem crawlJobItem, ContentItem contentItem, int destinationId, bool isIncremental, CancellationToken cancellationToken)
        {
            var parameters = new ItemProcessingParameters
            {
                CrawlJobItem = crawlJobItem,
                JobData = JobData,
                CrawlJobType = _crawlJobType,
                JobHistoryId = JobData.JobHistoryId.Value,
                ContentId = contentItem.Id,
                DestinationId = destinationId,
                CacheDatabaseConnectionId = contentItem.CacheDatabaseConnectionId
            };

            CrawlJobItem resultItem;
            IEnumerable<CrawlJobItem> childItems;
            try
            {
                var result = CrawlServiceClient.ProcessCrawlItem(parameters, cancellationToken);
                resultItem = result.CrawlJobItem;
                childItems = result.ChildCrawlJobItems ?? new List<CrawlJobItem>();
            }
            catch (Exception ex)
            {
                if (cancellationToken.IsCancellationRequested)
                    throw new OperationCanceledException(cancellationToken);

                _logger.Error(string.Format("Crawl service failed on item '{0}'.", crawlJobItem.ItemId), ex);
                Interlocked.Increment(ref _failedItems);
                resultItem = crawlJobItem;
                resultItem.IsFailed = true;
                resultItem.HasMorePages = false;
                resultItem.Status = CrawlItemStatus.Failed;
                resultItem.StatusMessage = ex.Message;
                childItems = new List<CrawlJobItem>();
            }

            lock (_queueSync)
            {
                CrawlJobItemQueue.UpdateItem(JobData.JobHistoryId.Value, destinationId, contentItem.Id, isIncremental, resultItem, childItems);
            }
            Interlocked.Increment(ref _processedItems);
        }
    }
}
