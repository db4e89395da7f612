/*
 * Runs distributed crawl jobs on a fixed pool of worker threads. AddJob, PauseJob, ResumeJob,
 * StopJob and RemoveJob change the shared job list or per-job batches and set jobsChanged. A
 * background manager thread (DoWork) waits on that event, splits the workers among the non-paused
 * jobs through AssignThreadsToJobs, and then hands items one at a time to workers that have
 * finished their last one. When a job's batch is empty, DoWork fetches a new batch from the job's
 * DistributedJobService and fills it with data about items that already exist. Jobs whose batch
 * stays empty go to the WaitingJobManager, and BatchFinishedEvent wakes the manager when a worker
 * may be free.
 */
using Microsoft.Data.SqlClient;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading;
using DorbeRex.Search.DataAccess;
using DorbeRex.Search.Logging;
using DorbeRex.Search.Service.Interfaces;
using SyncToken = DorbeRex.Search.Service.Interfaces.V4.SyncToken;
using Search.Performance;

namespace RallaRen.Search.JobFramework.DistributedJobs
{
    /// <summary>
    /// The single running scheduler is the one built by Create and read through Instance. The
    /// constructor starts every worker thread and the manager thread right away.
    /// </summary>
    public class DistributedJobManager
    {
        private static readonly ILogger logger = LogManager.GetLogger(typeof(DistributedJobManager));

        /// <summary>
        /// Stays null until Create is called, so Instance returns null before that.
        /// </summary>
        private static DistributedJobManager instance;
        public static void Create(IDalServiceFactory dalServiceFactory, int serviceId, IDistributedJobsConfiguration configuration, IPerformanceCounterWrapper performanceCounterWrapper)
        {
            instance = new DistributedJobManager(dalServiceFactory, serviceId, configuration, performanceCounterWrapper);
        }
        public static DistributedJobManager Instance
        {
            get { return instance; }
        }

        /// <summary>
        /// Holds paused jobs as well as running ones. Changes to it are made under lock(jobs), and
        /// DoWork counts only the entries whose IsPaused is false.
        /// </summary>
        internal List<DistributedJobData> jobs = new List<DistributedJobData>();
        /// <summary>
        /// A manual-reset event. It stays set until DoWork resets it, so several job changes made
        /// before the manager looks at it lead to one reassignment.
        /// </summary>
        internal ManualResetEvent jobsChanged = new ManualResetEvent(false);

        /// <summary>
        /// Maps a job id to its current batch of items, which are taken from the front. Each list
        /// is also used as a lock object by DoWork and GetNextItem. GetBatchForJob needs an entry
        /// for every job it is asked about, and AddJob, ResumeJob and StopJob create one.
        /// </summary>
        private Dictionary<int, List<DistributedJobItem>> batches = new Dictionary<int, List<DistributedJobItem>>();

        private WaitingJobManager waitingJobManager;
        private HeartbeatManager heartbeatManager;
        private DistributedJobThread[] jobThreads;

        internal IDalServiceFactory dalServiceFactory;
        private int serviceId;

        private Thread distributedJobManagerThread;

        /// <summary>
        /// Starts in the signalled state, so the first pass of DoWork does not wait a second before
        /// it hands out items.
        /// </summary>
        public ManualResetEvent BatchFinishedEvent = new ManualResetEvent(true);

        private IDistributedJobsConfiguration configuration;
        private IPerformanceCounterWrapper performanceCounterWrapper;

        /// <summary>
        /// Starts the performance counters and creates the waiting manager before any thread runs,
        /// because each worker receives both. The heartbeat manager is left null when
        /// enableHeartBeatManager is false, and Stop checks for that. All threads are background
        /// threads, so they do not keep the process alive.
        /// </summary>
        public DistributedJobManager(IDalServiceFactory dalServiceFactory, int serviceId, IDistributedJobsConfiguration configuration, IPerformanceCounterWrapper performanceCounterWrapper, bool enableHeartBeatManager = true)
        {
            this.serviceId = serviceId;
            this.configuration = configuration;
            this.dalServiceFactory = dalServiceFactory;
            this.performanceCounterWrapper = performanceCounterWrapper;
            this.performanceCounterWrapper.Start();

            waitingJobManager = new WaitingJobManager(this.dalServiceFactory, this.configuration, this, this.performanceCounterWrapper);
            if (enableHeartBeatManager)
                heartbeatManager = new HeartbeatManager(this.dalServiceFactory.GetDistributedJobService(), this.dalServiceFactory.GetContentService(), this.performanceCounterWrapper, this.configuration, this.serviceId);

            // Has one slot per configured thread. AssignThreadsToJobs fills these slots from index
            // 0 up to MaxThreadCount.
            jobThreads = new DistributedJobThread[this.configuration.MaxThreadCount];
            for (int i = 0; i < this.configuration.MaxThreadCount; i++)
            {
                DistributedJobThread jobThread = new DistributedJobThread(this, waitingJobManager, this.performanceCounterWrapper);
                jobThread.Thread = new Thread(new ThreadStart(jobThread.DoWork))
                {
                    Name = string.Format("Worker Thread {0}", i),
                    IsBackground = true
                };
                jobThread.Thread.Start();
                jobThreads[i] = jobThread;
            }

            distributedJobManagerThread = new Thread(new ThreadStart(this.DoWork));
            distributedJobManagerThread.Name = "Job Manager";
            distributedJobManagerThread.IsBackground = true;
            distributedJobManagerThread.Start();
        }

        /// <summary>
        /// Shutdown happens in this order. Workers and the manager thread are stopped first, so no
        /// new batches are taken. Then, for each job, processed items are removed and the items
        /// still assigned to this service are put back in the queue. Last, this service's heartbeat
        /// record is deleted.
        /// </summary>
        public void Stop()
        {
            foreach (DistributedJobThread jobThread in jobThreads)
                jobThread.Kill();

            distributedJobManagerThread.Abort();

            waitingJobManager.Stop();

            if (heartbeatManager != null)
                heartbeatManager.Stop();

            foreach (DistributedJobData job in jobs)
            {
                int removedItems = job.DistributedJobService.RemoveProcessedItems(job.Id, job.DestinationId, job.ContentId, job.IsIncremental);
                logger.Trace(string.Format("{0} processed items were removed from the queue", removedItems));

                int requeuedItems = job.DistributedJobService.RequeueItemsForService(job.Id, serviceId);
                logger.Trace(string.Format("{0} processed items were requeued", requeuedItems));

                job.QuartzJobThread.Abort();
            }

            dalServiceFactory.GetDistributedJobService().RemoveHeartbeat(serviceId);
        }

        /// <summary>
        /// A job whose ContentId matches a job already in the list is not added. Its history record
        /// is marked Failed with the server's UTC time, and JobFinished is set so anyone waiting on
        /// the job is released. Otherwise the job is registered with the counters, recovered if
        /// needed, seeded with its root item and given an empty batch.
        /// </summary>
        public void AddJob(DistributedJobData job)
        {
            lock (jobs)
            {
                foreach (DistributedJobData activeJob in jobs)
                {
                    if (activeJob.ContentId == job.ContentId)
                    {
                        logger.Warn($"A crawl job on content {job.ContentId} it is already running, therefore this one is skipped.");

                        var historyService = dalServiceFactory.GetJobHistoryService();
                        var historyRecord = historyService.Get(job.Id);
                        historyRecord.Status = JobStatus.Failed;
                        historyRecord.EndTime = job.DistributedJobService.GetServerTimeUtc();
                        historyService.Save(historyRecord);
                        job.JobFinished.Set();
                        return;
                    }
                }

                logger.Trace(string.Format("Adding job (Target Id = {0}, Job Id = {1})", job.DestinationId, job.Id));
                string jobName = job.Name;
                if (job is DestinationSyncDistributedJobData)
                    jobName = ((DestinationSyncDistributedJobData)job).DestinationItem.Title;

                var contentService = dalServiceFactory.GetContentService();
                // The content title is passed to the performance counter wrapper when the job is
                // registered.
                var contentItem = contentService.Get(job.ContentId);
                performanceCounterWrapper.AddJob(job.ContentId, contentItem.Title);

                performanceCounterWrapper.ResetJobSpecificCounters(job.ContentId);
                // Counts one more running job. RemoveJob subtracts it again.
                performanceCounterWrapper.IncrementBy(ChPerformanceCounterType.RunningCrawledItemsTotal, 1);

                if (job.Recovering)
                {
                    // Recovering from a crash, requeue items
                    logger.Warn(string.Format("Crawl job with id {0} is a recovery job. Requeing all items assigned to this service", job.Id));
                    int removedItems = job.DistributedJobService.RemoveProcessedItems(job.Id, job.DestinationId, job.ContentId, job.IsIncremental);
                    logger.Trace(string.Format("{0} processed items were removed from the queue", removedItems));


                    // Items that were processed before the crash are added to the job's crawled
                    // total.
                    performanceCounterWrapper.IncrementBy(ChPerformanceCounterType.CrawledItemsTotal, removedItems, job.ContentId);


                    // The queue length is read again only when something was removed, because
                    // otherwise the counter has not changed.
                    if (removedItems > 0)
                    {
                        int queueLength = job.DistributedJobService.GetQueueLength(job.Id);
                        performanceCounterWrapper.Set(ChPerformanceCounterType.CrawledItemsQueueCount, queueLength, job.ContentId);
                    }


                    int requeuedItems = job.DistributedJobService.RequeueItemsForService(job.Id, serviceId);
                    logger.Trace(string.Format("{0} processed items were requeued", requeuedItems));
                }

                // Seeds the queue with the job's root item, which the first batch fetched in
                // DoWork draws from.
                job.DistributedJobService.AddRootItem(job.Id, job.DestinationId, job.ContentId, job.IsIncremental);
                jobs.Add(job);
                lock (batches)
                    batches[job.Id] = new List<DistributedJobItem>();
            }
            // Set after the jobs lock is released, which wakes DoWork so it can reassign threads.
            jobsChanged.Set();
        }

        /// <summary>
        /// Each worker currently running this job is marked finished and killed, and a new worker
        /// with the same name takes its slot. The method holds the job's lock, which DoWork also
        /// holds while it gives that job's items to a thread, so the replacement does not overlap
        /// an item hand-off. Both events are then set so the manager reassigns the workers.
        /// </summary>
        public void PauseJob(DistributedJobData job)
        {
            logger.Info(string.Format("Pause is requested for job with id '{0}' on target with id '{1}'.", job.Id, job.DestinationId));

            lock (job)
            {
                for (int i = 0; i < jobThreads.Length; i++)
                {
                    if (jobThreads[i].JobData == job)
                    {
                        logger.Trace(string.Format("Killing thread {0}", i));
                        //Kill thread and create a new one
                        jobThreads[i].BatchProcessingFinished = true;
                        jobThreads[i].Kill();

                        DistributedJobThread jobThread = new DistributedJobThread(this, waitingJobManager, performanceCounterWrapper);
                        jobThread.Thread = new Thread(new ThreadStart(jobThread.DoWork))
                        {
                            Name = string.Format("Worker Thread {0}", i),
                            IsBackground = true
                        };
                        jobThread.Thread.Start();
                        jobThreads[i] = jobThread;
                    }
                }
                jobsChanged.Set();
                BatchFinishedEvent.Set();
            }

            // Sets the job's thread-usage counter to 0, because no worker is running it now.
            performanceCounterWrapper.Set(ChPerformanceCounterType.CrawlerThreadUsed, 0, job.ContentId);

            logger.Info(string.Format("Jon '{0}' on target '{1}' is paused.", job.Id, job.DestinationId));
        }

        /// <summary>
        /// Reads the destination's current MaxSyncThreads as the job's new thread limit. The
        /// emptied batch makes the next free worker fetch a fresh one.
        /// </summary>
        public void ResumeJob(DistributedJobData job)
        {
            logger.Info(string.Format("Resume is requested for job with id '{0}' on target with id '{1}'.", job.Id, job.DestinationId));
            var destination = dalServiceFactory.GetDestinationService().Get(job.DestinationId);
            job.MaxThreadCount = destination.MaxSyncThreads;
            lock (batches)
                batches[job.Id] = new List<DistributedJobItem>();
            jobsChanged.Set();
        }

        /// <summary>
        /// The job is removed from the list before its lock is taken. That way DoWork's check of
        /// jobs.Contains, made under the same job lock, drops any thread still pointing at it.
        /// After the workers are replaced, the queue is cleaned up, the history record is marked
        /// Stopped with the server's UTC time, and JobFinished is set.
        /// </summary>
        public void StopJob(DistributedJobData job)
        {
            if (job == null)
            {
                logger.Info("Received request to stop job, but received a null job reference. Probably job was already removed");
                return;
            }
            logger.Info(string.Format("Stop is requested for job with id '{0}' on target with id '{1}'.", job.Id, job.DestinationId));
            lock (jobs)
                jobs.Remove(job);
            lock (job)
            {
                lock (batches)
                    batches[job.Id] = new List<DistributedJobItem>();
                for (int i = 0; i < jobThreads.Length; i++)
                {
                    if (jobThreads[i].JobData == job)
                    {
                        logger.Trace(string.Format("Killing thread {0}", i));
                        //Kill thread and create a new one
                        jobThreads[i].BatchProcessingFinished = true;
                        jobThreads[i].Kill();
                        DistributedJobThread jobThread = new DistributedJobThread(this, waitingJobManager, performanceCounterWrapper);
                        jobThread.Thread = new Thread(new ThreadStart(jobThread.DoWork))
                        {
                            Name = string.Format("Worker Thread {0}", i),
                            IsBackground = true
                        };
                        jobThread.Thread.Start();
                        jobThreads[i] = jobThread;
                    }
                }
                jobsChanged.Set();
                BatchFinishedEvent.Set();

                // Processed items are removed, then the items batched for this service are taken
                // out of the queue.
                job.DistributedJobService.RemoveProcessedItems(job.Id, job.DestinationId, job.ContentId, job.IsIncremental);
                job.DistributedJobService.RemoveBatchedItemsFromQueue(job.Id, serviceId);
                var historyRecord = dalServiceFactory.GetJobHistoryService().Get(job.Id);
                historyRecord.Status = JobStatus.Stopped;
                historyRecord.EndTime = job.DistributedJobService.GetServerTimeUtc();
                dalServiceFactory.GetJobHistoryService().Save(historyRecord);
                job.JobFinished.Set();
            }

            performanceCounterWrapper.Set(ChPerformanceCounterType.CrawlerThreadUsed, 0, job.ContentId);

            logger.Info(string.Format("Job with id '{0}' on target with id '{1}' was stopped.", job.Id, job.DestinationId));
        }

        /// <summary>
        /// Parses a string of "id:count" pairs separated by commas. It returns 0 when the string is
        /// null or empty, the count for the first pair whose id matches, and 1 when no pair
        /// matches. For example, "3:4, 5:2" gives 2 for service 5 and 1 for service 7. A pair
        /// without a colon or with a part that is not a number throws an exception.
        /// </summary>
        private int GetThreadCountForService(int serviceId, string threadCountAssignment)
        {
            if (string.IsNullOrEmpty(threadCountAssignment))
                return 0;

            foreach (string assignment in threadCountAssignment.Split(','))
            {
                string[] splitted = assignment.Split(':');
                int id = int.Parse(splitted[0].Trim());
                int number = int.Parse(splitted[1].Trim());

                if (id == serviceId)
                    return number;
            }

            return 1;
        }



        /// <summary>
        /// Each pass does four things in turn: it sleeps while no job is running, reassigns workers
        /// if jobs changed, waits up to one second for a free worker, and then gives each free
        /// worker its next item. It fetches a new batch whenever the job's current one is empty.
        /// The loop ends only through an exception.
        /// </summary>
        private void DoWork()
        {
            try
            {
                while (true)
                {
                    // Paused jobs are left out, so a list that holds only paused jobs still makes
                    // the manager wait.
                    int runningJobs = 0;
                    lock (jobs)
                        runningJobs = jobs.Where(j => !j.IsPaused).Count();

                    if (runningJobs == 0)
                    {
                        // Reset comes before the wait; the event is set again if a job became
                        // runnable after the count was taken, so its signal is not lost.
                        jobsChanged.Reset();
                        lock (jobs)
                            if (jobs.Any(j => !j.IsPaused))
                                jobsChanged.Set();
                        logger.Info("No running jobs. Waiting...");
                        jobsChanged.WaitOne();
                    }

                    // WaitOne(0) checks the event without blocking.
                    if (jobsChanged.WaitOne(0))
                    {
                        // Reset comes before the reassignment, so a change signalled while
                        // AssignThreadsToJobs runs is kept and handled in the next pass.
                        jobsChanged.Reset();
                        logger.Info("Reassigning job threads");
                        AssignThreadsToJobs();
                        // After a reassignment, the waiting manager is told to continue all of its
                        // waiting jobs.
                        waitingJobManager.ContinueAllJobs();
                    }

                    // A worker counts as available when it has a pending assignment and either
                    // runs no job, or runs a job that is not waiting while the worker itself is
                    // not waiting for non-folder items.
                    var availableJobThreads = jobThreads.Where(j => j.NextJobData != null && (j.JobData == null || (!j.JobData.IsWaiting && !j.WaitingForNonFolders))).ToArray();
                    if (availableJobThreads.Length == 0)
                        continue;

                    logger.Trace("Waiting for a free job thread");
                    if (!BatchFinishedEvent.WaitOne(1000))
                        //no job thread is updated, do another check if there any changes in running jobs
                        continue;
                    // Reset before the workers are scanned. A worker that finishes during the scan
                    // sets the event again, and that worker is picked up on the next pass.
                    BatchFinishedEvent.Reset();
                    foreach (DistributedJobThread jobThread in availableJobThreads)
                    {
                        // Skips workers that are still processing their last item.
                        if (!jobThread.BatchProcessingFinished)
                            continue;

                        if (jobThread.Killed) //Aborting threads is not allowed in Mono, so killed means silently abort the thread
                            continue;

                        logger.Trace("Thread " + jobThread.Thread.Name + " is available, assigning a job item to it.");
                        // The pending assignment from AssignThreadsToJobs becomes the worker's
                        // current job only when the worker is free.
                        jobThread.JobData = jobThread.NextJobData;
                        if (jobThread.JobData == null) //job is paused, so just let it sleep
                            continue;

                        lock (jobThread.JobData)
                        {
                            // The job was stopped or removed after the assignment was made.
                            // Clearing both fields takes the worker out of use until the next
                            // reassignment.
                            if (!jobs.Contains(jobThread.JobData))
                            {
                                logger.Trace("Job of thread was already finished");
                                jobThread.JobData = jobThread.NextJobData = null;
                                continue;
                            }

                            // If the job is currently parked in the waiting manager, the worker is
                            // handed over to it and gets no item here.
                            if (waitingJobManager.AddThreadIfJobIsWaiting(jobThread))
                                continue;

                            //Get a new batch if the current one is empty
                            if (GetBatchForJob(jobThread.JobData.Id).Count == 0)
                            {
                                logger.Info(string.Format("{0} is getting next batch for job {1}", jobThread.Thread.Name, jobThread.JobData.Id));
                                // Items already processed are removed from the queue before the
                                // next batch is requested, and their count is added to the job's
                                // crawled total.
                                int removedItems = jobThread.JobData.DistributedJobService.RemoveProcessedItems(jobThread.JobData.Id, jobThread.JobData.DestinationId, jobThread.JobData.ContentId, jobThread.JobData.IsIncremental);
                                performanceCounterWrapper.IncrementBy(ChPerformanceCounterType.CrawledItemsTotal, removedItems, jobThread.JobData.ContentId);


                                if (removedItems > 0)
                                {
                                    int queueLength = jobThread.JobData.DistributedJobService.GetQueueLength(jobThread.JobData.Id);
                                    performanceCounterWrapper.Set(ChPerformanceCounterType.CrawledItemsQueueCount, queueLength, jobThread.JobData.ContentId);
                                }

                                // A positive folder batch size on the job overrides the configured
                                // size. For example, a job value of 0 with a configured 50 uses
                                // 50.
                                int batchSize = jobThread.JobData.FolderBatchSize > 0 ? jobThread.JobData.FolderBatchSize : configuration.FolderBatchSize;
                                logger.Debug(string.Format("{0}: ProcessedCount: {1}", jobThread.Thread.Name, removedItems));

                                // Checks whether another worker on the same job is working on a
                                // folder item. The result is passed to GetBatch and also decides
                                // below whether this worker waits for non-folder items.
                                bool otherThreadIsFolderProcessing = false;
                                foreach (DistributedJobThread thread in jobThreads)
                                    if (thread != jobThread && thread.JobData == jobThread.JobData && thread.Item != null && thread.Item.IsFolder)
                                    {
                                        logger.Debug(
                                                string.Format(
                                                    "Available thread: {0}. JobThread: {1}. JobThread JobId: {2}. AvailableThread JobId: {3}.Item for jobThread is null = '{4}'. Available jobData is null = '{5}'. JobData for jobThread is null = '{6}' ",
                                                    jobThread.Thread.Name, thread.Thread.Name, thread.JobData.Id, jobThread.JobData.Id, thread.Item == null, jobThread.JobData == null, thread.JobData == null));
                                        otherThreadIsFolderProcessing = true;
                                        break;
                                    }

                                List<DistributedJobItem> batch = jobThread.JobData.DistributedJobService.GetBatch(jobThread.JobData.Id, configuration.NonFolderBatchSize, batchSize, serviceId, otherThreadIsFolderProcessing);

                                if (batch.Count > 0)
                                {
                                    // Distinct hashes that are not null are sent in a single
                                    // lookup instead of one query per item.
                                    List<string> uniqueHashes = batch.Where(item => item.UniqueHash != null).Select(item => item.UniqueHash).Distinct().ToList();
                                    Dictionary<string, ExistingItem> existingItems = jobThread.JobData.DistributedJobService.GetExistingItems(jobThread.JobData.ContentId, jobThread.JobData.DestinationId, uniqueHashes);

                                    foreach (DistributedJobItem item in batch)
                                    {
                                        ExistingItem existingItem;
                                        // A batch item whose hash matches an existing item takes
                                        // that item's remote id, failed page, last update, last
                                        // full crawl id and any non-empty sync tokens, and is
                                        // marked Existing. Items without a match are left as they
                                        // were.
                                        if (!string.IsNullOrEmpty(item.UniqueHash) && existingItems.TryGetValue(item.UniqueHash, out existingItem))
                                        {
                                            item.TargetId = existingItem.RemoteId;
                                            item.FailedPage = existingItem.FailedPage;
                                            item.LastUpdate = existingItem.LastUpdate;
                                            item.LastFullCrawlId = existingItem.LastFullCrawlId;
                                            item.Existing = true;
                                            if (!string.IsNullOrEmpty(existingItem.NextEnumerationSyncToken))
                                                item.NextEnumerationSyncToken = new SyncToken(existingItem.NextEnumerationSyncToken);
                                            if (!string.IsNullOrEmpty(existingItem.NextAdditionalChangesSyncToken))
                                                item.NextAdditionalChangesSyncToken = new SyncToken(existingItem.NextAdditionalChangesSyncToken);
                                        }
                                    }
                                }

                                // Replaces the job's list with the new batch.
                                lock (batches)
                                    batches[jobThread.JobData.Id] = batch;

                                //All jobThreads must be waiting for non-folder items
                                bool allThreadsWaiting = true;
                                // This stays true when no other worker shares the job.
                                foreach (DistributedJobThread thread in jobThreads)
                                {
                                    if (thread != jobThread && thread.JobData == jobThread.JobData)
                                    {
                                        if (!thread.WaitingForNonFolders)
                                            allThreadsWaiting = false;
                                    }
                                }

                                // Example: workers A and B run the same job, and B is on a folder
                                // but is not waiting. If A gets an empty batch, A waits for
                                // non-folder items. If every other worker is already waiting, A
                                // instead falls through and the job goes to the waiting manager
                                // below.
                                if ((GetBatchForJob(jobThread.JobData.Id).Count == 0) & otherThreadIsFolderProcessing && !allThreadsWaiting)
                                {
                                    //All folders are processed, wait for non-folders
                                    logger.Info(string.Format("Thread {0} is now waiting for nonFolders. JobId: {1}", jobThread.Thread.Name, jobThread.JobData.Id));
                                    jobThread.WaitingForNonFolders = true;
                                    continue;
                                }
                                else if (GetBatchForJob(jobThread.JobData.Id).Count > 0)
                                {
                                    foreach (DistributedJobThread thread in jobThreads)
                                        if (thread.JobData == jobThread.JobData)
                                        {
                                            if (thread.WaitingForNonFolders)
                                            {
                                                logger.Info(string.Format("Thread '{0}' thread is no longer waiting for nonFolder items. JobId: {1}", thread.Thread.Name, jobThread.JobData.Id));
                                                thread.WaitingForNonFolders = false;
                                                thread.BatchProcessingFinished = true;
                                            }
                                        }

                                    BatchFinishedEvent.Set();
                                }
                            }

                            lock (GetBatchForJob(jobThread.JobData.Id)) //Lock is also in GetNextItem so make sure it is thread safe
                            {
                                // If the batch is still empty, the job and this worker are
                                // registered with the waiting manager and it is told to recheck
                                // its waiting threads. BatchFinishedEvent is set so the loop runs
                                // again.
                                if (GetBatchForJob(jobThread.JobData.Id).Count == 0)
                                {
                                    logger.Info(string.Format("Batch is still empty. Registering job in waiting manager. JobId: {0}", jobThread.JobData.Id));
                                    waitingJobManager.AddJob(jobThread.JobData);
                                    waitingJobManager.AddThreadIfJobIsWaiting(jobThread);
                                    waitingJobManager.RecheckWaitingThreads.Set();
                                    BatchFinishedEvent.Set();
                                }
                                else
                                {
                                    logger.Trace("Assign item to worker thread");
                                    // Takes the first item from the front of the batch. Clearing
                                    // BatchProcessingFinished keeps the worker out of later passes
                                    // until it reports that it is done.
                                    jobThread.Item = GetBatchForJob(jobThread.JobData.Id).First();
                                    GetBatchForJob(jobThread.JobData.Id).RemoveAt(0);
                                    jobThread.BatchProcessingFinished = false;
                                    jobThread.ItemProvided.Set();
                                }
                            }
                        }
                    }
                }
            }
            catch (ThreadAbortException)
            {
                logger.Warn("Distributed Job Manager is stopped (Service was probably stopped)");
            }
            catch (Exception ex)
            {
                FireFatalError(ex);
            }
        }

        public void FireFatalError(Exception ex)
        {
            // With no subscribers, the error is dropped.
            if (FatalError != null)
                FatalError(this, ex);
        }
        public event FatalErrorDelegate FatalError;

        /// <summary>
        /// Throws KeyNotFoundException for a job id that has no batch entry.
        /// </summary>
        private List<DistributedJobItem> GetBatchForJob(int jobId)
        {
            lock (batches)
                return batches[jobId];
        }

        /// <summary>
        /// Called by workers to take items directly. It returns null when the job has no batch
        /// entry or its batch is empty. The item is removed under the list's own lock, which DoWork
        /// also takes before it hands out items.
        /// </summary>
        public DistributedJobItem GetNextItem(int jobId)
        {
            List<DistributedJobItem> batch;
            lock (batches)
            {
                if (!batches.TryGetValue(jobId, out batch))
                    return null;
            }

            lock (batch)
            {
                if (batch.Count == 0)
                    return null;

                DistributedJobItem item = batch.First();
                batch.RemoveAt(0);
                return item;
            }
        }

        /// <summary>
        /// Splits MaxThreadCount across the running jobs in two passes. Example: 8 threads and jobs
        /// with limits 1, 10 and 10 give a first average of 8/3=2. Pass one settles the first job
        /// at 1, which leaves 7 threads for 2 jobs. Pass two gives 7/2=3 with a remainder of 1, so
        /// the other jobs get 4 and 3.
        /// </summary>
        private void AssignThreadsToJobs()
        {
            logger.Trace("Assigning threads");
            lock (jobs)
            {
                List<DistributedJobData> runningJobs = jobs.Where(j => !j.IsPaused).ToList();
                int jobCount = runningJobs.Count;
                if (jobCount == 0)
                {
                    //No running jobs, so no need to assign threads
                    foreach (DistributedJobThread thread in jobThreads)
                        thread.JobData = thread.NextJobData = null;
                    return;
                }

                Dictionary<DistributedJobData, int> result = new Dictionary<DistributedJobData, int>();
                foreach (DistributedJobData job in runningJobs)
                    result.Add(job, 0);

                // Integer division. With 4 threads and 6 jobs the average is 0, so pass two gives
                // 1 thread to the first four jobs in result.Keys order and 0 to the rest.
                int average = configuration.MaxThreadCount / jobCount;

                int remainingThreads = configuration.MaxThreadCount;
                int remainingJobs = jobCount;

                var assignedJobs = result.Keys.ToArray();

                for (int i = 0; i < assignedJobs.Length; i++)
                {
                    var job = assignedJobs[i];
                    // Jobs above the average are settled in the second pass; a limit of zero
                    // settles the job at 0 here.
                    if (job.MaxThreadCount > average)
                        continue;

                    result[job] = job.MaxThreadCount;
                    remainingThreads -= job.MaxThreadCount;
                    remainingJobs--;
                }

                if (remainingJobs > 0)
                {
                    average = remainingThreads / remainingJobs;
                    int remainingAverages = remainingThreads % remainingJobs;

                    for (int i = 0; i < assignedJobs.Length; i++)
                    {
                        var job = assignedJobs[i];
                        // A job settled in the first pass is skipped, including one whose limit
                        // was 0.
                        if (job.MaxThreadCount <= configuration.MaxThreadCount / jobCount)
                            continue;

                        // The remainder is handed out one thread at a time to the first jobs in
                        // pass two.
                        if (remainingAverages > 0)
                        {
                            result[job] = average + 1;
                            remainingAverages--;
                        }
                        else
                        {
                            result[job] = average;
                        }
                    }
                }

                foreach (var item in result)
                    performanceCounterWrapper.Set(ChPerformanceCounterType.CrawlerThreadUsed, item.Value, item.Key.ContentId);

                // Each job gets a contiguous run of thread slots, starting at index 0.
                int threadIndex = 0;
                foreach (DistributedJobData job in result.Keys)
                {
                    for (int i = 0; i < result[job]; i++, threadIndex++)
                    {
                        jobThreads[threadIndex].NextJobData = job;
                        jobThreads[threadIndex].WaitingForNonFolders = false;
                        // Only an idle worker is marked finished here. A busy worker keeps working
                        // on its current item and picks up the new assignment when it finishes.
                        if (jobThreads[threadIndex].JobData == null)
                            jobThreads[threadIndex].BatchProcessingFinished = true;

                    }
                }
                BatchFinishedEvent.Set();

                // Slots beyond the assigned total get no pending job.
                while (threadIndex < configuration.MaxThreadCount)
                    jobThreads[threadIndex++].NextJobData = null;

                // Produces a line such as "Thread assignment: 0: 12, 1: 12, 2: -".
                StringBuilder sb = new StringBuilder();
                sb.Append("Thread assignment: ");
                for (int i = 0; i < jobThreads.Length; i++)
                {
                    if (i > 0)
                        sb.Append(", ");
                    sb.AppendFormat("{0}: {1}", i, jobThreads[i].NextJobData == null ? "-" : jobThreads[i].NextJobData.Id.ToString());
                }
                logger.Info(sb.ToString());
            }

        }

        /// <summary>
        /// Removing the job undoes AddJob's increment of the running-job counter and makes the
        /// manager reassign workers. The job's batch entry and history record are left as they are.
        /// </summary>
        public void RemoveJob(DistributedJobData job)
        {
            lock (jobs)
            {
                jobs.Remove(job);
            }

            performanceCounterWrapper.IncrementBy(ChPerformanceCounterType.RunningCrawledItemsTotal, -1);

            logger.Trace(string.Format("Job is removed (Id = {0})", job.ContentId));
            jobsChanged.Set();
        }
    }
}
