using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using DorbeRex.Search.Logging;
using DorbeRex.Search.Logging.Log4Net;
using Xunit;

namespace Foundation.Tests
{
    public class LoggingTests
    {
        static readonly string Dir = Path.Combine(Path.GetTempPath(), "logging-tests-" + Guid.NewGuid().ToString("N"));

        static LoggingTests()
        {
            Directory.CreateDirectory(Dir);
            File.WriteAllText(Path.Combine(Dir, "Logging.config"), @"<log4net>
  <appender name='file' type='DorbeRex.Search.Logging.Log4Net.RollingFileAppender, DorbeRex.Search.Logging'>
    <file type='log4net.Util.PatternString' value='%property{LogDir}/app.log' />
    <layout type='log4net.Layout.PatternLayout'><conversionPattern value='%level %logger %message%newline' /></layout>
  </appender>
  <root><level value='INFO' /><appender-ref ref='file' /></root>
</log4net>");
            LogManager.Reconfigure(Path.Combine(Dir, "Logging.config"), Dir);
        }

        /// <summary>
        /// Other test classes call this first, as a host configures logging before its first logger.
        /// </summary>
        internal static void EnsureConfigured() { }

        static string LogText()
        {
            using (var s = new FileStream(Path.Combine(Dir, "app.log"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                return new StreamReader(s).ReadToEnd();
        }

        [Fact]
        public void LoggerWritesToTheConfiguredFileAtTheConfiguredLevel()
        {
            ILogger logger = LogManager.GetLogger(typeof(LoggingTests));
            logger.Info("crawl started {0}", 42);
            logger.Debug("below the level");

            string text = LogText();
            Assert.Contains("INFO Foundation.Tests.LoggingTests crawl started 42", text);
            Assert.DoesNotContain("below the level", text);
        }

        [Fact]
        public void DataReporterWritesHeaderThenRecords()
        {
            IDataReporter reporter = LogManager.GetDataReporter("EnumReport", "Item Id", "Crawl URL");
            reporter.Report("crawl-7", "item1", "http://x/1");

            string[] lines = LogText().Split('\n').Where(l => l.Contains("Report")).ToArray();
            Assert.Contains("Report\tReport Id\tItem Id\tCrawl URL", lines[lines.Length - 2]);
            Assert.Contains("EnumReport\tcrawl-7\titem1\thttp://x/1", lines[lines.Length - 1]);
        }

        [Fact]
        public void OldRolledFilesAreSelectedOldestFirstKeepingTheNewest()
        {
            string dir = Path.Combine(Dir, "rolled");
            Directory.CreateDirectory(dir);
            foreach (string name in new[] { "app.log.2024-01-01", "app.log.2024-01-02", "app.log.2024-01-03", "other.txt" })
                File.WriteAllText(Path.Combine(dir, name), "");
            FileInfo[] files = new DirectoryInfo(dir).GetFiles().OrderBy(f => f.Name).ToArray();

            var toDelete = LogFilesManager.GetFilesToDelete(files, Path.Combine(dir, "app.log"), new Regex(@"^app\.log\.\d{4}-\d\d-\d\d$"), 1);

            Assert.Equal(new[] { "app.log.2024-01-01", "app.log.2024-01-02" }, toDelete.Select(Path.GetFileName));
            Assert.Empty(LogFilesManager.GetFilesToDelete(files, Path.Combine(dir, "app.log"), new Regex(@"^app\.log\."), 3));
        }

        [Fact]
        public void MessagesWithoutArgumentsAreWrittenAsTheyAre()
        {
            ILogger logger = LogManager.GetLogger("Braces");
            logger.Info(LoggingContext.CreateDefault(), "context {id} {0}");
            logger.Info("plain {id}");

            string text = LogText();
            Assert.Contains("INFO Braces context {id} {0}", text);
            Assert.Contains("INFO Braces plain {id}", text);
        }

        [Fact]
        public void WithoutADateRegexTheOlderRolledFilesAreSelected()
        {
            string dir = Path.Combine(Dir, "rolled-plain");
            Directory.CreateDirectory(dir);
            foreach (string name in new[] { "app.log.2024-01-01", "app.log.2024-01-02" })
                File.WriteAllText(Path.Combine(dir, name), "");
            FileInfo[] files = new DirectoryInfo(dir).GetFiles().OrderBy(f => f.Name).ToArray();

            var toDelete = LogFilesManager.GetFilesToDelete(files, Path.Combine(dir, "app.log"), null, 1);

            Assert.Equal(new[] { "app.log.2024-01-01" }, toDelete.Select(Path.GetFileName));
        }

        [Fact]
        public void MultiStopwatchCarriesOnTimingsOfTheSameName()
        {
            var first = new MultiStopwatch();
            first.StartMeasuring("Purge");
            first.StartMeasuring("Users");
            System.Threading.Thread.Sleep(20);
            first.StopMeasuring();
            first.StopMeasuring();
            var second = new MultiStopwatch();
            second.StartMeasuring("Users");
            System.Threading.Thread.Sleep(20);
            second.StopMeasuring();

            first.AddAdditionalStopWatches(second.StopWatches);

            Assert.Equal(new[] { "Purge", "Users" }, first.StopWatches.Select(p => p.Key));
            Assert.True(first.StopWatches[1].Value.ElapsedMilliseconds >= 40);
            Assert.StartsWith("Purge: ", first.ToString());
        }
    }
}
