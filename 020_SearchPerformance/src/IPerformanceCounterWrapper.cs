using System.Collections.Concurrent;
using System.Collections.Generic;

namespace Search.Performance
{
    /// <summary>
    /// Provides performance counter related methods to be used outside ConnectivityHub
    /// </summary>
    public interface IPerformanceCounterWrapper
    {
        /// <summary>
        /// To remove all existing performance counter instances whose
        /// identifier matches format 'd&&adsfasdf'
        ///  e.g. 1&&Items crawled per second
        /// </summary>
        void Start();

        /// <summary>
        /// Add new job to performance counter wrapper
        /// </summary>
        /// <param name="jobId">The new job id</param>
        /// <param name="jobName">Job name</param>
        /// <returns>True when the job was not added before.</returns>
        bool AddJob(int jobId, string jobName);

        /// <summary>
        /// Reset particular counters
        /// </summary>
        /// <param name="jobId">Job id</param>
        void ResetJobSpecificCounters(int jobId);

        /// <summary>
        /// Set counter
        /// </summary>
        /// <param name="type">Counter type</param>
        /// <param name="val">Counter value</param>
        /// <param name="jobId">Job id</param>
        void Set(ChPerformanceCounterType type, int val, int jobId = -1);

        /// <summary>
        /// Increment counter
        /// </summary>
        /// <param name="type">Counter type</param>
        /// <param name="val">Counter value</param>
        /// <param name="jobId">Job id</param>
        void IncrementBy(ChPerformanceCounterType type, int val, int jobId = -1);

        /// <summary>
        /// Set counter
        /// </summary>
        /// <param name="type">Counter type</param>
        /// <param name="val">Counter value</param>
        /// <param name="jobId">Job id</param>
        void Set(ChPerformanceCounterType type, long val, int jobId = -1);

        /// <summary>
        /// Increment counter
        /// </summary>
        /// <param name="type">Counter type</param>
        /// <param name="val">Counter value</param>
        /// <param name="jobId">Job id</param>
        void IncrementBy(ChPerformanceCounterType type, long val, int jobId = -1);
        
        /// <summary>
        /// Delete all performance counter instances created by connectivity hub
        /// </summary>
        void Stop();

        /// <summary>
        /// Update performance counters with currently active crawl jobs
        /// </summary>
        /// <param name="jobs">Crawl jobs. <JobName, JobId></param>
        void UpdatePerformanceCounters(Dictionary<string, int> jobs);
    }
}
