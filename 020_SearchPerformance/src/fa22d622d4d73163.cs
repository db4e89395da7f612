using System.Diagnostics;
using System.Collections.Generic;
using System;

namespace Search.Performance
{
    public class CrawlPerformanceData : IDisposable
    {
        /// <summary>
        /// One dictionary per thread, so timings from parallel workers never mix; it stays null on
        /// a thread until Reset is called there.
        /// </summary>
        [ThreadStatic]
        private static Dictionary<CrawlPerformanceDataType, long> performanceDataValues;

        private CrawlPerformanceDataType type;
        private long startTimeStamp = 0;
        /// <summary>
        /// Integer division of 1e9 by the tick frequency; with a 10 MHz frequency this is 100 ns
        /// per tick, but a frequency that does not divide 1e9 loses the remainder, and one above
        /// 1e9 gives zero.
        /// </summary>
        private static long ratio = (1000000000L / Stopwatch.Frequency);

        public CrawlPerformanceData(CrawlPerformanceDataType type)
        {
            startTimeStamp = Stopwatch.GetTimestamp();
            this.type = type;
        }

        public void Dispose()
        {
            // Without a prior Reset on this thread the measured time is discarded rather than
            // stored.
            if (performanceDataValues != null)
            {
                long interval = Stopwatch.GetTimestamp();
                // Overwrites any earlier value for the same type, so only the latest measurement
                // per type is kept.
                performanceDataValues[type] = (interval - startTimeStamp) * ratio;
            }
        }

        /// <summary>
        /// Returns a particular performance data from current thead.
        /// </summary>
        /// <param name="type">Performance data</param>
        /// <returns>Processing time in nanoseconds, returns zero if no value.</returns>
        public static long Get(CrawlPerformanceDataType type)
        {
            // Returns zero both when Reset was never called on this thread and when the type was
            // never timed.
            if (performanceDataValues == null)
                return 0;

            long itemProcessingTime;
            performanceDataValues.TryGetValue(type, out itemProcessingTime);

            return itemProcessingTime;
        }

        /// <summary>
        /// Call this to reset all performance data on thread.
        /// </summary>
        public static void Reset()
        {
            performanceDataValues = new Dictionary<CrawlPerformanceDataType, long>();
        }

    }

    public enum CrawlPerformanceDataType
    {
        EnumerationTime,
        ItemProcessingTime,
        TargetChangeTime,
        ExternalProcessingTime,
        TotalProcessingTime,
        TextExtractionTime,
        FillItemDataSet,
        ContentSourceFetchTime,
        FilterTime,
        CheckAccessTime,
        PostProcessingTime,
        ConnectorMethodInvocation,
        // Timings of one item in the crawl service (RallaRen.CrawlService): the whole item and its phases.
        TotalTime,
        ItemDetailsTime,
        DetailsTime,
        DataConversionTime,
        DownloadTime,
        PipelineTime
    } 
}
