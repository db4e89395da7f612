using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;
using DorbeRex.Search.Logging;

namespace Search.Performance
{
    /// <summary>
    /// Provides performance counter wrapper
    /// </summary>
    public class PerformanceCounterWrapper : IPerformanceCounterWrapper
    {
        static ILogger _logger = LogManager.GetLogger(typeof(PerformanceCounterWrapper));
        ICounterManager _counterManager;
        ConcurrentDictionary<int, string> _allJobsContainer; // <jobid, jobName>

        /// <summary>
        /// Initializes a new instance of the <see cref="PerformanceCounterWrapper"/> class.
        /// </summary>
        public PerformanceCounterWrapper()
        {
            _counterManager = new CounterManager();
        }

        /// <summary>
        /// To remove all    existing performance counter instances whose
        /// identifier matches format 'DIGIT&&adsfasdf'
        ///  e.g. 1&&Items crawled per second
        /// </summary>
        public void Start()
        {
            // Clears instances left from an earlier run before any job is added.
            _counterManager.RemoveAllCounterInstances();
        }

        /// <summary>
        /// Add new job to performance counter wrapper
        /// </summary>
        /// <param name="jobId">The new job id</param>
        /// <param name="jobName">Job name</param>
        public bool AddJob(int jobId, string jobName)
        {
            _logger.Debug("Instantiating performance counters for job '{0}'", jobName);
            var jobAddtionClock = Stopwatch.StartNew();
            // Must run before BuildIdentifier, which reads the job name from the container.
            var added = AddJobToJobsContainer(jobId, jobName);

            var jobSpecificCounterList = GetJobSpecificCounterTypes();

            foreach (var counterType in jobSpecificCounterList)
            {
                // counters for each job are distinguished
                var counterName = BuildIdentifier(counterType.ToString(), jobId);
                var userFriendlyName = BuildUserFriendlyName(counterType);

                // Base counters are skipped here because they are expected to be created together
                // with their main counter.
                if (counterType.Contains("Base"))
                {
                    // these are always instantiated when another counter is instantited
                    continue;
                }
                else
                {
                    _counterManager.InstantiateCounter(counterName, userFriendlyName);
                }
            }
            _logger.Debug("Finished instantiating performance counters for job {0}. Elapsed time '{1}'", jobName, jobAddtionClock.ElapsedMilliseconds);
            return added;
        }

        /// <summary>
        /// Set counter
        /// </summary>
        /// <param name="type">Counter type</param>
        /// <param name="val">Counter value</param>
        /// <param name="jobId">Job id</param>
        public void Set(ChPerformanceCounterType type, int val, int jobId = -1)
        {
            var identifier = BuildIdentifier(type.ToString(), jobId);
            _counterManager.SetCounter(identifier, val);
        }

        /// <summary>
        /// Increment counter
        /// </summary>
        /// <param name="type">Counter type</param>
        /// <param name="val">Counter value</param>
        /// <param name="jobId">Job id</param>
        public void IncrementBy(ChPerformanceCounterType type, int val, int jobId = -1)
        {
            var identifier = BuildIdentifier(type.ToString(), jobId);
            _counterManager.IncrementPerformanceCounterBy(identifier, val);
        }

        /// <summary>
        /// Set counter
        /// </summary>
        /// <param name="type">Counter type</param>
        /// <param name="val">Counter value</param>
        /// <param name="jobId">Job id</param>
        public void Set(ChPerformanceCounterType type, long val, int jobId = -1)
        {
            var identifier = BuildIdentifier(type.ToString(), jobId);
            _counterManager.SetCounter(identifier, val);
        }

        /// <summary>
        /// Increment counter
        /// </summary>
        /// <param name="type">Counter type</param>
        /// <param name="val">Counter value</param>
        /// <param name="jobId">Job id</param>
        public void IncrementBy(ChPerformanceCounterType type, long val, int jobId = -1)
        {
            var identifier = BuildIdentifier(type.ToString(), jobId);
            _counterManager.IncrementPerformanceCounterBy(identifier, val);
        }

        /// <summary>
        /// Delete all performance counter instances created by connectivity hub
        /// </summary>
        public void Stop()
        {
            _logger.Debug("Removing all performance counter instances...");
            _counterManager.RemoveAllCounterInstances();
        }

        /// <summary>
        /// Get performance counter types that are used for each job
        /// Special counter 'CrawlJobsCount' is not included
        /// </summary>
        /// <returns></returns>
        IEnumerable<string> GetJobSpecificCounterTypes()
        {
            // Removes only CrawlJobsCount, so every other enum name, Base counters included,
            // counts as job specific.
            var specialCounter = Enum.GetNames(typeof(ChPerformanceCounterType))
                .Where(c => c == "CrawlJobsCount");

            var jobSpecific = Enum.GetNames(typeof(ChPerformanceCounterType))
                .Except(specialCounter);

            return jobSpecific;
        }

        /// <summary>
        /// Build user friendly name for customer.
        /// This name can be found in Windows performance monitor tool.
        /// </summary>
        /// <param name="counterType">Counter type</param>
        /// <returns>Readable string, words separated by spaces.</returns>
        string BuildUserFriendlyName(string counterType)
        {
            var name = string.Empty;

            // Splits before each capital letter except the first, so "ItemsCrawledPerSecond"
            // becomes "Items Crawled Per Second".
            var splittedStrings = Regex.Split(counterType, @"(?<!^)(?=[A-Z])");
            name = string.Join(" ", splittedStrings);

            _logger.Trace("Finished building friendly name '{0}' from counter type '{1}'", name, counterType);
            return name;
        }

        /// <summary>
        /// Save added job to the container
        /// </summary>
        /// <param name="jobId">Job id</param>
        /// <param name="jobName">Job name</param>
        bool AddJobToJobsContainer(int jobId, string jobName)
        {
            // This lazy creation is not guarded by a lock, so two threads adding the first job at
            // once can each create a container.
            if (_allJobsContainer == null)
            {
                _allJobsContainer = new ConcurrentDictionary<int, string>();
            }

            // A second add for the same id keeps the first name, so identifiers keep using the
            // original job name.
            return _allJobsContainer.TryAdd(jobId, jobName);
        }

        /// <summary>
        /// Remove added job from the container
        /// </summary>
        /// <param name="jobId">Job id</param>
        void RemoveJobFromJobsContainer(int jobId)
        {
            var jobName = string.Empty;
            _allJobsContainer.TryRemove(jobId, out jobName);
        }

        /// <summary>
        /// To uniquely identify each performnace counter instance, 
        /// the identifier is built as 'JOB_ID&&COUNTER_TYPE##JOB_NAME'.
        /// If jobId is not specified, the built identifier will be Counter Type
        /// </summary>
        /// <param name="counterType">E.g. ItemsCrawledPerSecond</param>
        /// <param name="jobId">Job id</param>
        /// <returns></returns>
        string BuildIdentifier(string counterType, int jobId = -1)
        {
            var identifier = string.Empty;

            // The value -1 is reserved to mean a counter not tied to any job, such as
            // CrawlJobsCount.
            if (jobId != -1)
            {
                // Throws KeyNotFoundException if the job was never added through AddJob, and
                // NullReferenceException if no job has been added at all.
                identifier = $"{jobId}&&{counterType}##{_allJobsContainer[jobId]}";
            }
            else
            {
                identifier = counterType;
            }
            return identifier;
        }

        /// <summary>
        /// Reset particular counters
        /// </summary>
        /// <param name="jobId">Job id</param>
        public void ResetJobSpecificCounters(int jobId)
        {
            var jobSpecificCounterList = GetJobSpecificCounterTypes();

            // Base counters are reset too, unlike in AddJob where they are skipped.
            foreach (var counterType in jobSpecificCounterList)
            {
                // counters for each job are distinguished
                var counterName = BuildIdentifier(counterType.ToString(), jobId);
                _counterManager.ResetCounter(counterName);
            }
        }

        /// <summary>
        /// Update performance counters with currently active crawl jobs
        /// </summary>
        /// <param name="jobs">Crawl jobs. <JobName, JobId></param>
        public void UpdatePerformanceCounters(Dictionary<string, int> jobs)
        {
            var allInstanceNames = _counterManager.GetAllInstanceNames();
            // All job names are saved as lower case
            allInstanceNames = allInstanceNames.Select(n => n.ToLower()).ToList();
            var jobNamesParam = jobs.Keys.ToList();

            //
            // Check if there's active crawl job that hasn't instantiated its performance counters
            // If not, add the job to performance counter manager
            //
            foreach (var name in jobNamesParam)
            {
                // Matches the whole instance name against the job name, so an instance name that
                // differs from the job name is treated as stale.
                if (!allInstanceNames.Contains(name.ToLower()))
                {
                    continue;
                }

                allInstanceNames.Remove(name.ToLower());
                // Jobs that already have counters are removed from the caller's dictionary, so the
                // caller's argument is modified.
                jobs.Remove(name);
            }

            // What is left in jobs at this point has no counters yet.
            foreach (var nameId in jobs)
            {
                AddJob(nameId.Value, nameId.Key);
            }

            //
            // Check if removed job is still active. If not, remove the performance counter for the job
            //
            foreach (var name in allInstanceNames)
            {
                _counterManager.RemoveCounterInstances(name);
            }
        }
    }

    /// <summary>
    /// Defines all available performance counters to be used by ConnectivityHub
    /// </summary>
    public enum ChPerformanceCounterType
    {
        /// <summary>
        /// Current number of crawl jobs
        /// </summary>
        CrawlJobsCount,

        /// <summary>
        /// Items crawled per second
        /// </summary>
        ItemsCrawledPerSecond,

        /// <summary>
        /// Number of items in queue.
        /// </summary>
        ItemsInQueueCount,

        /// <summary>
        /// Number of rows affected
        /// </summary>
        ChangedRowCountInItemsTable,

        /// <summary>
        /// Number of parallel threads assigned to the job
        /// </summary>
        ThreadCountAssignedToJob,

        /// <summary>
        /// Item enumeration time
        /// </summary>
        EnumerationTime,

        /// <summary>
        /// Item enumeration time base
        /// </summary>
        EnumerationTimeBase,

        /// <summary>
        /// Single item processing time in connector code.
        /// This counter doesn't take multithreaded usage into consideration.
        /// </summary>
        ItemProcessingTimeInConnector,

        /// <summary>
        /// Item processing time base
        /// </summary>
        ItemProcessingTimeInConnectorBase,

        /// <summary>
        /// Item processing time in target (Both db and FIM)
        /// The counter value includes time spent in SMO edge.
        /// 
        /// TargetChangeProcessingBatch.Batch() -> Target.ExecuteOperationsImpl() -> Target.ExecuteAddUpdate() or ExecuteDelete()   
        /// </summary>
        ItemProcessingTimeInTarget,

        /// <summary>
        /// Item processing time base
        /// </summary>
        ItemProcessingTimeInTargetBase,

        /// <summary>
        /// Item processing time in external components like Exchange, File system, etc.
        /// The counter value includes time spent in SMO edge.
        /// 
        /// TargetChangeProcessingBatch.Batch() -> Target.ExecuteOperationsImpl() -> Target.ExecuteAddUpdate() or ExecuteDelete()
        /// </summary>
        ItemProcessingTimeInExternalComponents,

        /// <summary>
        /// Item processing time base
        /// </summary>
        ItemProcessingTimeInExternalComponentsBase,

        /// <summary>
        /// Item processing time in Connectivity Hub.
        /// 
        /// TargetChangeProcessingBatch.Batch()
        /// </summary>
        ItemProcessingTimeInConnectivityHub,

        /// <summary>
        /// Item processing time base
        /// </summary>
        ItemProcessingTimeInConnectivityHubBase,
        
        /// <summary>
        /// Processing time to extract refines
        /// </summary>
        ItemProcessingTimeInTextExtraction,
        
        /// <summary>
        /// Processing time to extract refines base
        /// </summary>
        ItemProcessingTimeInTextExtractionBase,

        // The counters of the job framework (distributed destination sync and crawl jobs). A
        // counter's name is its identity, so these are counters of their own, not other names
        // of the counters above.

        /// <summary>
        /// Distributed jobs running on this service (+1 when one is added, -1 when removed)
        /// </summary>
        RunningCrawledItemsTotal,

        /// <summary>
        /// Items finished, items handled, and the queue lengths of a job
        /// </summary>
        CrawledItemsTotal,
        Item,
        QueueLength,
        CrawledItemsQueueCount,
        CrawlerQueueCount,

        /// <summary>
        /// Threads working on a job
        /// </summary>
        CrawlerThreadUsed,

        /// <summary>
        /// Time to fetch, filter, index and check access of items, and the rest of the enrichment
        /// before and after indexing (milliseconds per job)
        /// </summary>
        FetchTime,
        FilterTime,
        IndexTime,
        CheckAccessTime,
        OtherEnrichmentTime,
        OtherPostEnrichmentTime,

        /// <summary>
        /// Processed items removed from the queue because their service stopped
        /// </summary>
        DamagedItemsCount,

        /// <summary>
        /// Set to zero when a distributed job finishes
        /// </summary>
        ContentWarden,

        /// <summary>
        /// The crawl service's counters (RallaRen.CrawlService): items processed, and the time of
        /// each phase of an item and the rest of its total time
        /// </summary>
        JobItemProcessed,
        ItemDetailsTime,
        DetailsTime,
        DataConversionTime,
        DownloadTime,
        PipelineTime,
        OtherTime
    }
}
