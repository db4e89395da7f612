/*
 * Runs a background polling thread that checks every job parked as waiting, asks that job's
 * distributed service for its state, and acts on the answer: it releases the job's waiting worker
 * threads, requeues items from stopped services, moves the job into post processing, or finishes
 * it and writes its statistics, status and end time. Other threads park jobs with AddJob and
 * attach themselves with AddThreadIfJobIsWaiting. The dictionary is guarded by locking on itself,
 * while jobChangesSync keeps a whole polling pass from overlapping ContinueAllJobs. Setting
 * RecheckWaitingThreads cuts the pause between passes short.
 */
using DorbeRex.Search.DataAccess;
using DorbeRex.Search.Logging;
using Search.Performance;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Serialization;

namespace RallaRen.Search.JobFramework.DistributedJobs
{
    public class WaitingJobManager
    {
        private static ILogger logger = LogManager.GetLogger(typeof(WaitingJobManager));
        
        /// <summary>
        /// These dependencies are assigned once in the constructor before the polling thread
        /// starts, so DoWork always sees them set.
        /// </summary>
        private IDalServiceFactory dalServiceFactory = null;
        private System.Threading.Thread waitingJobManagerThread = null;
        private IDistributedJobsConfiguration configuration = null;
        private DistributedJobManager distributedJobManager = null;
        private IPerformanceCounterWrapper performanceCounterWrapper = null;

        /// <summary>
        /// Setting this event wakes the polling loop before its 5 second timeout. Because it
        /// auto-resets, several Set calls made during one pass cause only one early wake-up.
        /// </summary>
        public System.Threading.AutoResetEvent RecheckWaitingThreads { get; set; }
        /// <summary>
        /// A list of all jobs waiting
        /// For each job a list of waiting thread exists
        /// </summary>
        private Dictionary<DistributedJobData, List<DistributedJobThread>> jobWaitingThreads = new Dictionary<DistributedJobData, List<DistributedJobThread>>();

        /// <summary>
        /// Just used to avoid new jobs in between, or changes of the jobWaitingThreads array
        /// </summary>
        private object jobChangesSync = new object();

        /// <summary>
        /// Constructs the Waiting Job Manager.
        /// </summary>
        /// <param name="configuration">Distributed job configuration</param>
        /// <param name="dalServiceFactory">Service factory (Passed to the jobs)</param>
        public WaitingJobManager(IDalServiceFactory dalServiceFactory, IDistributedJobsConfiguration configuration, DistributedJobManager distributedJobManager, IPerformanceCounterWrapper performanceCounterWrapper)
        {
            this.configuration = configuration;
            this.dalServiceFactory = dalServiceFactory;
            this.distributedJobManager = distributedJobManager;
            this.performanceCounterWrapper = performanceCounterWrapper;

            // Created before the thread starts, because DoWork waits on it at the end of every
            // pass.
            RecheckWaitingThreads = new System.Threading.AutoResetEvent(initialState: false);

            // Start working thread
            waitingJobManagerThread = new System.Threading.Thread(DoWork);
            waitingJobManagerThread.Name = "Waiting Job Manager";
            // As a background thread it does not keep the process alive when foreground threads
            // end.
            waitingJobManagerThread.IsBackground = true;
            waitingJobManagerThread.Start();
        }

        /// <summary>
        /// Adds a job to the waiting hashtable
        /// </summary>
        /// <param name="job">Job to add</param>
        public void AddJob(DistributedJobData job)
        {
            logger.Info(String.Format("Adding job {0} to waiting manager", job.Id));
            lock (jobWaitingThreads)
            {
                // A duplicate add is ignored, so threads already parked on the job are kept and
                // not replaced by an empty list.
                if (jobWaitingThreads.ContainsKey(job) == false)
                    jobWaitingThreads.Add(job, new List<DistributedJobThread>());
            }
            // This is set outside the lock, so for a moment the job can be in the table while
            // IsWaiting is still false.
            job.IsWaiting = true;
        }

        /// <summary>
        /// Checks if a job of the thread is id of the waiting jobs. If yes the thread is added to the waiting threads
        /// </summary>
        /// <param name="jobThread">Thread to wait</param>
        /// <returns>True: waiting for this job. False: Not waiting for this job</returns>
        public bool AddThreadIfJobIsWaiting(DistributedJobThread jobThread)
        {
            bool waitingForThatJob = false;
            lock (jobWaitingThreads)
            {
                // If the job is not in the table, the thread is not recorded and false is
                // returned.
                if (jobWaitingThreads.ContainsKey(jobThread.JobData))
                {
                    waitingForThatJob = true;
                    jobWaitingThreads[jobThread.JobData].Add(jobThread);
                    // The thread names are collected only for the log line below.
                    List<string> waitings = jobWaitingThreads[jobThread.JobData].Select(threads => threads.Thread.Name).ToList();
                    logger.Info(String.Format("A thread started to wait in job {0}. Currently waiting threads: {1}", jobThread.JobData.Id, String.Join(", ", waitings)));
                }
            }
            return waitingForThatJob;
        }

        /// <summary>
        /// Gets the number of waiting threads for a job
        /// </summary>
        public int GetWaitingThreadCount(DistributedJobData jobData)
        {
            List<DistributedJobThread> threads;
            lock (jobWaitingThreads)
            {
                // Returns 0 both for a job that is not in the table and for a registered job that
                // has no parked threads yet.
                if(jobWaitingThreads.TryGetValue(jobData, out threads))
                {
                    return threads.Count;
                }
            }
            return 0;
        }

        /// <summary>
        /// Releases every parked thread of every job at once and empties the table. It takes
        /// jobChangesSync first, the same order DoWork uses, so it runs only between polling
        /// passes.
        /// </summary>
        public void ContinueAllJobs()
        {
            lock (jobChangesSync)
            lock (jobWaitingThreads)
            {
                foreach (KeyValuePair<DistributedJobData, List<DistributedJobThread>> jobWaitings in jobWaitingThreads)
                {
                    foreach (DistributedJobThread jobThread in jobWaitings.Value)
                    {
                        jobThread.BatchProcessingFinished = true;
                    }
                    jobWaitings.Key.IsWaiting = false;
                }
                // The shared event is signalled once, after all flags are set, so woken threads
                // see BatchProcessingFinished already true.
                distributedJobManager.BatchFinishedEvent.Set();
                // The table is cleared after the loop because changing a Dictionary while
                // enumerating it throws.
                jobWaitingThreads.Clear();
            }
        }

        /// <summary>
        /// Manages the waiting jobs
        /// 1. Gets the current state of all waiting jobs
        /// 2a. If the batch is finished all waiting threads are signaled that they should not wait any longer
        /// 2b. If the job is stopping the items of stopped services are requeued
        /// 2c. If the job is queueing or processing, post processing is started or the job is finished
        /// </summary>
        public void DoWork()
        {
            // The try surrounds the whole loop, so any exception ends the polling thread after it
            // is handled below.
            try
            {
                while (true)
                {
                    // This lock is held for the whole pass, including the service calls, so
                    // ContinueAllJobs waits until the pass is done.
                    lock (jobChangesSync)
                    {

                        List<DistributedJobData> waitingAndStoppingJobs = null;
                        lock (jobWaitingThreads)
                        {
                            // A snapshot of the keys lets the slow service calls run without
                            // holding the dictionary lock. AddJob and AddThreadIfJobIsWaiting can
                            // change the table meanwhile. A job added after the snapshot is first
                            // checked on the next pass.
                            waitingAndStoppingJobs = jobWaitingThreads.Keys.ToList();
                        }

                        foreach (DistributedJobData jobData in waitingAndStoppingJobs)
                        {
                            logger.Trace(String.Format("Get state of job {0}", jobData.Id));
                            // The state is fetched before locking jobData, so the remote call does
                            // not block other users of the job object.
                            DistributedJobState state = jobData.DistributedJobService.GetJobState(jobData.Id);

                            lock (jobData)
                            {
                                switch (state)
                                {
                                    case DistributedJobState.ItemsAvailable:
                                        //finished => break waiting
                                        logger.Info("Notify waiting threads that items are available");
                                        lock (jobWaitingThreads)
                                        {
                                            // The key is still present here because entries are
                                            // removed only in DoWork and ContinueAllJobs, and both
                                            // run under jobChangesSync, which this pass holds.
                                            foreach (DistributedJobThread jobThread in jobWaitingThreads[jobData]) { jobThread.BatchProcessingFinished = true; }
                                            distributedJobManager.BatchFinishedEvent.Set();
                                            jobWaitingThreads.Remove(jobData);
                                        }
                                        jobData.IsWaiting = false;
                                        break;
                                    // The job stays in the table and is checked again on the next
                                    // pass.
                                    case DistributedJobState.ItemsWillBeAvailable:
                                        //nothing to do
                                        break;
                                    case DistributedJobState.ProcessingItemsOnly:
                                        //stopping => requeue
                                        int requeueCount = jobData.DistributedJobService.RequeueItemsFromStoppedServices(jobData.Id, configuration.HertbeatPeriod, configuration.HertbeatGraceTime);
                                        if (requeueCount > 0)
                                            logger.Warn(String.Format("{0} items were requeued, becauase a service is stopped", requeueCount));
                                        break;
                                    case DistributedJobState.ProcessedItemsOnly:
                                    case DistributedJobState.NoItems:
                                        // clear damaged items
                                        int deleted = jobData.DistributedJobService.RemoveProcessedItems(jobData.Id, jobData.DestinationId, jobData.ContentId, jobData.IsIncremental);
                                        performanceCounterWrapper.IncrementBy(ChPerformanceCounterType.DamagedItemsCount, deleted, jobData.ContentId);
                                        if (deleted > 0)
                                        {
                                            // recalculate queue length, as clearance might have shortened queue
                                            int queueLength = jobData.DistributedJobService.GetQueueLength(jobData.Id);
                                            performanceCounterWrapper.Set(ChPerformanceCounterType.QueueLength, queueLength, jobData.ContentId);
                                        }
                                        JobHistoryItem job = dalServiceFactory.GetJobHistoryService().Get(jobData.Id);
                                        // A crawl that has just completed is not finished here. A
                                        // clean-up item is queued and the status becomes
                                        // PostProcessing. The job then leaves the table without
                                        // its parked threads being flagged.
                                        if ((job.Status == JobStatus.CrawlCompleted))
                                        {
                                            logger.Info("Queue is empty, start post processing.");
                                            jobData.DistributedJobService.AddCleanUpItem(jobData.Id);
                                            job.Status = JobStatus.PostProcessing;
                                            job.FailedPage = jobData.FailedPage.ToString();
                                            dalServiceFactory.GetJobHistoryService().Save(job);
                                            lock (jobWaitingThreads) { jobWaitingThreads.Remove(jobData); }
                                            jobData.IsWaiting = false;
                                        }
                                        else
                                        {
                                            // Any status other than CrawlCompleted finishes the
                                            // job in this branch.
                                            List<DistributedJobThread> stillWaitingThreads;
                                            lock (jobWaitingThreads)
                                            {
                                                // The list is taken before removal so the threads
                                                // that were parked can still be detached from this
                                                // job below.
                                                stillWaitingThreads = jobWaitingThreads[jobData];
                                                jobWaitingThreads.Remove(jobData);
                                            }
                                            jobData.IsWaiting = false;
                                            distributedJobManager.RemoveJob(jobData);

                                            foreach (DistributedJobThread waitingJobThread in stillWaitingThreads)
                                            {
                                                // Only threads whose next job is this finished job
                                                // are cleared. Threads already pointing at another
                                                // job are left alone.
                                                if (waitingJobThread.NextJobData == jobData)
                                                    waitingJobThread.NextJobData = null;
                                            }

                                            logger.Info(String.Format("Job is finished (Job Id: {0})", jobData.Id));

                                            // As thread might have gone into queue in crawling stage, after they have been cleant
                                            // clean inside the processing state should not have incremented damagedItemsCount performance counter
                                            jobData.DistributedJobService.RemoveProcessedItems(jobData.Id, jobData.DestinationId, jobData.ContentId, jobData.IsIncremental);

                                            // get statistics from sql table
                                            CrawlStatistics stat = dalServiceFactory.GetCrawlLogService(jobData.CacheDbConnectionItem.ConnectionString)
                                                .GetCrawlStatistics(jobData.DestinationId, jobData.ContentId, jobData.Id);
                                            // serialize statistics into xml
                                            XmlSerializer xmlSer = new XmlSerializer(typeof(CrawlStatistics));
                                            XmlSerializerNamespaces xmlSerNS = new XmlSerializerNamespaces();
                                            // An empty prefix and namespace stop the serializer
                                            // from writing its default xsi and xsd namespace
                                            // declarations on the root element.
                                            xmlSerNS.Add("", "");
                                            StringBuilder builder = new StringBuilder();
                                            System.IO.StringWriter writer = new System.IO.StringWriter(builder);
                                            xmlSer.Serialize(writer, stat, xmlSerNS);

                                            // save statistics xml
                                            job.CrawlStatistics = builder.ToString();
                                            // The record is saved here with the statistics, then
                                            // saved again further down with the final status and
                                            // end time.
                                            dalServiceFactory.GetJobHistoryService().Save(job);

                                            // The finished signal is raised before the final
                                            // status is decided and saved.
                                            jobData.JobFinished.Set();

                                            this.performanceCounterWrapper.Set(ChPerformanceCounterType.ContentWarden, 0, jobData.ContentId);

                                            // Failed folders take priority over stopping. A
                                            // stopping job with a failed folder ends as Warning
                                            // and its queue is not cleared.
                                            if (jobData.DistributedJobService.WereThereAnyFailedFoldersDuringCrawl(jobData.DestinationId, jobData.ContentId, jobData.Id))
                                            {
                                                job.Status = JobStatus.Warning;
                                                job.StatusMessage = "Processing of folder failed.";
                                                job.ErrorDetails = "Enumeration of folder failed. Check the error(s) on the folder for more details.";
                                            }
                                            else if (job.Status == JobStatus.Stopping ||
                                                      job.Status == JobStatus.Stopped)
                                            {
                                                // Only a job that was Stopping or Stopped has its
                                                // queue cleared, and it always ends as Stopped.
                                                jobData.DistributedJobService.ClearQueue(jobData.Id);
                                                job.Status = JobStatus.Stopped;
                                            }
                                            else
                                            {
                                                job.Status = JobStatus.Completed;
                                            }

                                            // Sometimes there can be a few milliseconds off in the timing, since this is being recorded by an external application (RallaRen.Search), this can actually appear in a future time relative to the one recorded by the central service
                                            job.EndTime = jobData.DistributedJobService.GetServerTimeUtc();
                                            dalServiceFactory.GetJobHistoryService().Save(job);
                                            var destinationService = dalServiceFactory.GetDestinationService();
                                            var destination = destinationService.Get(jobData.DestinationId);
                                            // The duration is the server time now minus
                                            // LastSynchronized. If LastSynchronized has no value,
                                            // .Value throws and the outer handler reports a fatal
                                            // error, which ends the polling thread.
                                            destination.LastSyncDuration = jobData.DistributedJobService.GetServerTimeUtc() - destination.LastSynchronized.Value;
                                            destination.LastSyncStatus = job.Status.ToString();
                                            destinationService.Save(destination);

                                            // Only full, non-incremental destination sync jobs
                                            // clear the FullCrawlNeeded flag on their content
                                            // source.
                                            if (!jobData.IsIncremental && jobData is DestinationSyncDistributedJobData)
                                            {
                                                var contentService = dalServiceFactory.GetContentService();
                                                var content = contentService.Get(((DestinationSyncDistributedJobData)jobData).ContentSourceItem.Id);
                                                content.FullCrawlNeeded = false;
                                                contentService.Save(content);
                                            }
                                        }

                                        break;
                                }
                            }
                        }
                    }
                    // The pause happens outside jobChangesSync so ContinueAllJobs can run between
                    // passes. The pass repeats after 5000 ms, or sooner if RecheckWaitingThreads
                    // is set.
                    RecheckWaitingThreads.WaitOne(5000);
                }
            }
            catch (System.Threading.ThreadAbortException)
            {
                // Do nothing when ThreadAbortException is thrown
                logger.Warn("Waiting Job Manager is stopped (Service was probably stopped)");
            }
            catch (Exception ex)
            {
                // Any other exception is handed to the distributed job manager, and the loop does
                // not restart.
                distributedJobManager.FireFatalError(ex);
            }
        }

        public void Stop()
        {
            // Abort raises ThreadAbortException inside DoWork, where the first handler logs a
            // warning and the thread ends.
            waitingJobManagerThread.Abort();
        }

    }
}
