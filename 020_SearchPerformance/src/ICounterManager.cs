using System.Collections.Generic;
using System;

namespace Search.Performance
{
    /// <summary>
    /// Identifiers passed in are either a plain counter type name or the
    /// "JOB_ID&amp;&amp;COUNTER_TYPE##JOB_NAME" form built by PerformanceCounterWrapper;
    /// implementations must accept both. InstantiateCounter is called only for non-Base counter
    /// types, so it is responsible for any matching Base counter. GetAllInstanceNames results are
    /// lowercased and compared with job names by UpdatePerformanceCounters, and
    /// RemoveCounterInstances then receives those lowercased names.
    /// </summary>
    public interface ICounterManager
    {
        /// <summary>
        /// Decrement performance counter.
        /// </summary>
        /// <param name="identifier">Counter identifier.</param>
        void DecrementPerformanceCounter(string identifier);

        /// <summary>
        /// Increment counter
        /// </summary>
        /// <param name="identifier">Unique counter name</param>
        void IncrementPerformanceCounter(string identifier);

        /// <summary>
        /// Increment performance counter.
        /// </summary>
        /// <param name="identifier">Counter identifier.</param>
        void IncrementPerformanceCounterBy(string identifier, long number);

        /// <summary>
        /// Set counter
        /// </summary>
        /// <param name="identifier">Unique counter name</param>
        /// <param name="number">Counter value</param>
        void SetCounter(string identifier, long number);


        /// <summary>
        /// Remove all performance counter instances
        /// </summary>
        void RemoveAllCounterInstances();

        /// <summary>
        /// Instantiate performance counter that can be removed by ConnectivityHub
        /// </summary>
        /// <param name="identifier">Counter identifier that's to be used when ConnectivityHub implements IncrementPerformanceCounter() etc.</param>
        /// <param name="counterName">Name to be displayed when counter is removed by ConnectivityHub.</param>
        void InstantiateCounter(string identifier, string counterName);

        /// <summary>
        /// Remove counter based on instance name
        /// </summary>
        /// <param name="instanceName">Instance name. Has format like 1&&Performance Counter Type</param>
        void RemoveCounterInstances(string instanceName);

        /// <summary>
        /// Reset counter value to zero
        /// </summary>
        /// <param name="identifier">Counter identifier</param>
        void ResetCounter(string identifier);

        /// <summary>
        /// Get all performance counter instance names
        /// </summary>
        /// <returns> List of all counter instance names</returns>
        List<string> GetAllInstanceNames();
    }
}
