using System;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Search.Performance;
using Xunit;

namespace Foundation.Tests
{
    public class PerformanceTests
    {
        [Fact]
        public void CrawlPerformanceDataKeepsTheLatestTimingPerThread()
        {
            CrawlPerformanceData.Reset();
            using (new CrawlPerformanceData(CrawlPerformanceDataType.ItemProcessingTime))
                Thread.Sleep(30);

            long nanoseconds = CrawlPerformanceData.Get(CrawlPerformanceDataType.ItemProcessingTime);
            Assert.InRange(nanoseconds, 25000000L, 5000000000L);
            Assert.Equal(0, CrawlPerformanceData.Get(CrawlPerformanceDataType.TextExtractionTime));
            long other = 1;
            var t = new Thread(() => other = CrawlPerformanceData.Get(CrawlPerformanceDataType.ItemProcessingTime));
            t.Start(); t.Join();
            Assert.Equal(0, other);
        }

        /// <summary>
        /// Creates the two counter categories the way an install does; the counters are named
        /// after the counter types, split into words.
        /// </summary>
        static PerformanceTests()
        {
            LoggingTests.EnsureConfigured();
            if (PerformanceCounterCategory.Exists("RallaRen Connectivity Hub Jobs"))
                return;
            var jobCounters = new CounterCreationDataCollection();
            foreach (string name in Enum.GetNames(typeof(ChPerformanceCounterType)).Where(n => n != "CrawlJobsCount"))
                jobCounters.Add(new CounterCreationData(Regex.Replace(name, "(?<!^)(?=[A-Z])", " "), "", PerformanceCounterType.NumberOfItems64));
            PerformanceCounterCategory.Create("RallaRen Connectivity Hub Jobs", "", PerformanceCounterCategoryType.MultiInstance, jobCounters);
            PerformanceCounterCategory.Create("RallaRen Connectivity Hub Job Service", "", PerformanceCounterCategoryType.MultiInstance,
                new CounterCreationDataCollection { new CounterCreationData("Crawl Jobs Count", "", PerformanceCounterType.NumberOfItems64) });
        }

        static long Read(string counter, string instance)
        {
            return new PerformanceCounter("RallaRen Connectivity Hub Jobs", counter, instance, true).RawValue;
        }

        [Fact]
        public void CounterWrapperCountsPerJobAndResets()
        {
            var wrapper = new PerformanceCounterWrapper();
            wrapper.Start();
            wrapper.AddJob(7, "Crawl A");
            wrapper.IncrementBy(ChPerformanceCounterType.ItemsCrawledPerSecond, 5, 7);
            wrapper.IncrementBy(ChPerformanceCounterType.EnumerationTime, 30L, 7);
            wrapper.IncrementBy(ChPerformanceCounterType.EnumerationTime, 12L, 7);

            Assert.Equal(5, Read("Items Crawled Per Second", "Crawl A"));
            Assert.Equal(42, Read("Enumeration Time", "Crawl A"));
            Assert.Equal(200, Read("Enumeration Time Base", "Crawl A"));

            wrapper.ResetJobSpecificCounters(7);
            Assert.Equal(0, Read("Enumeration Time", "Crawl A"));
            Assert.Equal(0, Read("Enumeration Time Base", "Crawl A"));
            wrapper.Stop();
        }

        [Fact]
        public void ANewCounterManagerKeepsTheCrawlJobsCount()
        {
            new CounterManager().SetCounter("CrawlJobsCount", 3);

            new CounterManager();

            Assert.Equal(3, new PerformanceCounter("RallaRen Connectivity Hub Job Service", "Crawl Jobs Count", "# crawls", true).RawValue);
        }
    }
}
