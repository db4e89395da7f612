/*
 * A worker thread that runs batches of distributed job items for the job manager. It blocks on
 * ItemProvided, then reads Item and JobData, which must already be set. For each item it builds a
 * processor from the job's factory, runs it, writes the timings and context back into the item's
 * serialized state, and queues any enumerated child items. On failure it records the item as
 * failed. It then moves to NextJobData and asks the manager for the next item, and when either is
 * null it marks the batch finished and signals BatchFinishedEvent.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using RallaRen.Search.Jobs;
using Search.Performance;
using DorbeRex.Search.Common;
using DorbeRex.Search.DataAccess;
using DorbeRex.Search.DataAccess.DbImpl;
using DorbeRex.Search.Logging;

namespace RallaRen.Search.JobFramework.DistributedJobs
{
    /// <summary>
    /// Represents a thread used by <see cref="DistributedJobManager "/> to execute distributed jobs
    /// </summary>
    public class DistributedJobThread
    {
        /// <summary>
        /// Current thread
        /// </summary>
        public Thread Thread { get; set; }

        /// <summary>
        /// The <see cref="DistributedJobData"/> assigned to this thread
        /// </summary>
        public DistributedJobData JobData { get; set; }
        
        /// <summary>
        ///  Indicates if current thread was killed by user   
        /// </summary>
        public bool Killed { get; set; }

        /// <summary>
        /// After each item, JobData is replaced by this value, and null ends the current batch.
        /// This class never clears it, so the same value carries over into later items.
        /// </summary>
        public DistributedJobData NextJobData { get; set; }
        
        /// <summary>
        /// The item currently being processed
        /// </summary>
        public DistributedJobItem Item { get; set; }
        
        /// <summary>
        /// Indicates that item is assigned to thread for processing and thread should  not give away current item until event ItemProcessed is signalled (thread is waiting for processing)
        /// </summary>
        public AutoResetEvent ItemProvided = new AutoResetEvent(false);
        
        /// <summary>
        /// Indicates that batch is processed and thread is waiting to get an item. (no item is yet processed)
        /// </summary>
        public bool BatchProcessingFinished { get; set; } = true;

        /// <summary>
        /// Indicats that item is processed and thread is waiting for the next item
        /// </summary>
        public bool WaitingForNonFolders { get; set; }
        /// <summary>
        /// Supplies the next item of a job, the job history service used on abort, and the
        /// BatchFinishedEvent that is raised when a batch ends.
        /// </summary>
        private DistributedJobManager distributedJobManager;
        private WaitingJobManager waitingJobManager;
        private IPerformanceCounterWrapper performanceCounterWrapper;


        /// <summary>
        /// Initializes an instance of <see cref="DistributedJobThread"/> class
        /// </summary> 
        public DistributedJobThread(
            DistributedJobManager distributedJobManager,
            WaitingJobManager waitingJobManager,
            IPerformanceCounterWrapper performanceCounterWrapper)
        {
            this.distributedJobManager = distributedJobManager;
            this.waitingJobManager = waitingJobManager;
            this.performanceCounterWrapper = performanceCounterWrapper;
        }

        private static ILogger logger =
            LogManager.GetLogger(typeof(DistributedJobThread));

        /// <summary>
        /// A Function that gets called when a thread is begining to process an item
        /// the item is retrived from batch and the job is processed based on job type 
        /// </summary>
        public void DoWork()
        {
            try
            {
                while (true)
                {
                    logger.Info("Waiting for a batch to process");
                    // ItemProvided is an AutoResetEvent, so one signal releases exactly one batch
                    // pass and the event resets itself.
                    ItemProvided.WaitOne();
                    while (true)
                    {
                        logger.Debug(string.Format("Start to process item {0} from job {1}", Item.ItemId, Item.JobId));
                        IDistributedJobService distributedJobService = JobData.DistributedJobService;

                        try
                        {
                            // Per-item timings are reset so that both the counters and
                            // ProcessingTime reflect only this item.
                            CrawlPerformanceData.Reset();
                            LoggingContext.SetCurrent(JobData.LoggingContext);

                            List<DistributedJobItem> enumeratedItems = null;
                            IItemProcessor itemProcessor = null;
                            try
                            {
                                using (new CrawlPerformanceData(CrawlPerformanceDataType.TotalProcessingTime))
                                {
                                    // Clears the recrawl reason, warnings and errors so that
                                    // nothing from the previous item is written into this item's
                                    // state.
                                    ItemProcessingContext.Reset();
                                    itemProcessor = JobData.ItemProcessorFactory.GetProcessor(JobData, Item,
                                        distributedJobService);
                                    enumeratedItems = itemProcessor.Process(Item);
                                }
                            }
                            catch (ThreadAbortException)
                            {
                                // Check whether the abort happened because the job or service is being stopped
                                JobStatus jobStatus = distributedJobManager.dalServiceFactory.GetJobHistoryService().Get(Item.JobId).Status;
                                // Only when the job is Deleting is the item marked failed with a
                                // message and its enumerated children stored. The abort is
                                // rethrown in every case.
                                if (jobStatus == JobStatus.Deleting)
                                {
                                    Item.IsFailed = true;
                                    Item.StatusMessage = "Job or service was stopped during target update";

                                    if (enumeratedItems != null)
                                        distributedJobService.AddJobItemsInChunks(Item.JobId, Item, enumeratedItems);
                                }
                                throw;
                            }
                            catch
                            {
                                // On any other failure, only the items the processor reports as
                                // failure-independent are kept for the finally block. This is null
                                // if the factory threw before a processor existed.
                                enumeratedItems = itemProcessor?.FailureIndependentItems;
                                throw;
                            }
                            finally
                            {
                                //This should be called before distributed service append the enumeratedItems to batch
                                logger.Info(string.Format("Processing of item {0} from job {1} is finished", Item.ItemId, Item.JobId));
                            
                                // Data starting with "<" is treated as a serialized
                                // CrawlItemState. Other data is left as it is.
                                if (Item.Data.StartsWith("<"))
                                {
                                    CrawlItemState crawlItemState = CrawlItemState.Deserialize(Item.Data);
                                    crawlItemState.RecrawlReason = ItemProcessingContext.RecrawlReason;
                                    crawlItemState.Warnings = ItemProcessingContext.Warnings;
                                    crawlItemState.Errors = ItemProcessingContext.Errors;
                                    // Integer division truncates the value, so a total of
                                    // 2,500,000 adds 2 to ProcessingTime.
                                    crawlItemState.ProcessingTime +=
                                        (int)(CrawlPerformanceData.Get(CrawlPerformanceDataType.TotalProcessingTime) / 1000000);
                                    Item.Data = crawlItemState.Serialize();
                                }
                                // This runs in finally, so children are queued both on success
                                // and, as failure-independent items, on failure.
                                if (enumeratedItems != null)
                                    distributedJobService.AddJobItemsInChunks(Item.JobId, Item, enumeratedItems);
                            
                                UpateCrawlPerformanceCounters();
                                // The queue length is only queried when this item added new items.
                                if (enumeratedItems != null && enumeratedItems.Count > 0)
                                {
                                    int queueLength = distributedJobService.GetQueueLength(JobData.Id);
                                    performanceCounterWrapper.Set(ChPerformanceCounterType.QueueLength, queueLength, JobData.ContentId);
                                }
                            
                                // Waiting threads are woken only when new work exists and at least
                                // one thread for this job is waiting.
                                if (enumeratedItems != null && enumeratedItems.Count > 0 &&
                                    waitingJobManager.GetWaitingThreadCount(JobData) > 0)
                                    waitingJobManager.RecheckWaitingThreads.Set();
                            }
                        }
                        catch (Exception e)
                        {
                            //Abort exception should be rethrown, because it can be thrown by
                            //target connector when stop is pressed on service.
                            ThreadAbortExceptionHandler.HandleException(e);
                            
                            // For a folder or root item whose state is a FolderState, the page
                            // token being processed is stored as the job's FailedPage.
                            if (Item.IsRootItem || Item.IsFolder)
                            {
                                if (Item.Data.StartsWith("<"))
                                {
                                    var crawlItemState = CrawlItemState.Deserialize(Item.Data);
                                    if (crawlItemState is FolderState)
                                        JobData.FailedPage = ((FolderState) crawlItemState).PageToken;
                                }                            
                            }
                           
                            logger.Error(string.Format("Item processing failed (Job Id: {0}, Item Id: : {1})", Item.JobId, Item.ItemId), e);
                            // Makes sure a failed item always has a recrawl reason. If the
                            // processor set none, the exception message is recorded as a
                            // ConnectivityHub error.
                            if (ItemProcessingContext.RecrawlReason == Source.None)
                                ItemProcessingContext.AddErrorAndRecrawl(Source.ConnectivityHub, e.Message, "");
                            // Item.Data here already includes the warnings and errors written in
                            // the finally block.
                            distributedJobService.SetJobItemStatus(Item.JobId, Item.ItemId, Item.IsFolder, Item.Depth,
                                DistributedItemStatus.Failed, Item.Data);
                        }

                        // Counted for both successful and failed items, against the job that was
                        // just processed.
                        performanceCounterWrapper.IncrementBy(ChPerformanceCounterType.Item, 1, JobData.ContentId);
                        // The switch happens before the next item is fetched, so GetNextItem below
                        // uses the new job's Id.
                        JobData = NextJobData;
                        if (JobData == null)
                        {
                            break;
                        }
                        logger.Debug(string.Format("Try to get next item from the batch of job {0}", JobData.Id));
                        Item = distributedJobManager.GetNextItem(JobData.Id);
                        // if we couldn't get next item, give thread to other jobs
                        if (Item == null)
                        {
                            // With no item available, the thread leaves the inner loop and becomes
                            // free for other jobs.
                            break;
                        }
                    }
                    // The flag is set before the event so that the manager sees this thread as
                    // idle when it wakes.
                    BatchProcessingFinished = true;
                    distributedJobManager.BatchFinishedEvent.Set();
                }
            }
            catch (ThreadAbortException)
            {
                // An abort ends the thread entirely, including the outer wait loop.
                logger.Info("Worker thread was aborted.");
            }
        }

        /// <summary>
        /// Abort the thread and set the killed flag to true
        /// </summary>
        public void Kill()
        {
            // Killed is set before the abort so that code observing the thread's end can tell a
            // user kill from other stops.
            Killed = true;
            Thread.Abort();
        }

        /// <summary>
        /// Adds five per-stage timings to their counters, skipping zero or negative values. The
        /// rest of the total goes to OtherEnrichmentTime. For example, a total of 100 with fetch
        /// 40, filter 10 and the other stages 0 adds 40 and 10 to their counters and 50 to
        /// OtherEnrichmentTime.
        /// </summary>
        private void UpateCrawlPerformanceCounters()
        {
            Dictionary<CrawlPerformanceDataType, ChPerformanceCounterType> dictionary = new Dictionary
                <CrawlPerformanceDataType, ChPerformanceCounterType>
            {
                {CrawlPerformanceDataType.ContentSourceFetchTime, ChPerformanceCounterType.FetchTime},
                {CrawlPerformanceDataType.FilterTime, ChPerformanceCounterType.FilterTime},
                {CrawlPerformanceDataType.TargetChangeTime, ChPerformanceCounterType.IndexTime},
                {CrawlPerformanceDataType.CheckAccessTime, ChPerformanceCounterType.CheckAccessTime},
                {CrawlPerformanceDataType.PostProcessingTime, ChPerformanceCounterType.OtherPostEnrichmentTime}
            };

            foreach (KeyValuePair<CrawlPerformanceDataType, ChPerformanceCounterType> keyValuePair in dictionary)
            {
                long millisecond = CrawlPerformanceData.Get(keyValuePair.Key);
                if (millisecond > 0)
                {
                    performanceCounterWrapper.IncrementBy(keyValuePair.Value, millisecond, JobData.ContentId);
                }
            }

            long num =
                System.Convert.ToInt64(CrawlPerformanceData.Get(CrawlPerformanceDataType.TotalProcessingTime)
                - CrawlPerformanceData.Get(CrawlPerformanceDataType.ContentSourceFetchTime)
                - CrawlPerformanceData.Get(CrawlPerformanceDataType.PostProcessingTime)
                - CrawlPerformanceData.Get(CrawlPerformanceDataType.FilterTime)
                - CrawlPerformanceData.Get(CrawlPerformanceDataType.TargetChangeTime)
                - CrawlPerformanceData.Get(CrawlPerformanceDataType.CheckAccessTime)
                );

            // Unlike the per-stage counters, this remainder is added even when it is zero or
            // negative.
            performanceCounterWrapper.IncrementBy(ChPerformanceCounterType.OtherEnrichmentTime, num, JobData.ContentId);
        }
    }
}
