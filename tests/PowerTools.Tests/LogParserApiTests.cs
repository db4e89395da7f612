using System;
using System.IO;
using System.Linq;
using DorbeRex.Search.Logging;
using RallaRen.PowerTools;
using Xunit;

namespace PowerTools.Tests
{
	public class LogParserApiTests
	{
		static readonly string Root = Path.Combine(Path.GetTempPath(), "PowerTools.Tests.Logs");

		static string NewFolder(string name)
		{
			string dir = Path.Combine(Root, name);
			if (Directory.Exists(dir)) Directory.Delete(dir, true);
			Directory.CreateDirectory(dir);
			return dir;
		}

		/// <summary>
		/// A log written through 032 with the connector sites' log4net layout, read back from INFO up;
		/// an exception's lines join its entry.
		/// </summary>
		[Fact]
		public void ReadsTheEntriesOfALogWrittenThroughLog4NetFromTheMinimumLevelUp()
		{
			Logging.Configure();
			string dir = NewFolder("log4net");
			File.WriteAllText(Path.Combine(dir, "Logging.config"), @"<log4net>
  <appender name='File' type='log4net.Appender.FileAppender'>
    <file type='log4net.Util.PatternString' value='%property{LogDir}/PowerTools.log' />
    <lockingModel type='log4net.Appender.FileAppender+MinimalLock' />
    <layout type='log4net.Layout.PatternLayout'><conversionPattern value='%date %-5level %logger - %message%newline' /></layout>
  </appender>
  <root><level value='DEBUG' /><appender-ref ref='File' /></root>
</log4net>");
			LogManager.Reconfigure(Path.Combine(dir, "Logging.config"), dir, false);
			ILogger logger = LogManager.GetLogger("Crawl");
			logger.Debug("reading settings");
			logger.Info("crawl started");
			logger.Error("crawl failed", new InvalidOperationException("disk full"));

			var entries = LogParserApi.ReadEntries(dir, "*.log", "log4net",
				@"^(?<date>\S+ \S+) (?<level>\S+)\s+(?<logger>\S+) - (?<message>.*)$", RallaRen.PowerTools.LogLevel.INFO, null, null);

			Assert.Equal(new[] { "INFO", "ERROR" }, entries.Select(e => e["level"]));
			Assert.Equal("crawl started<br/>" + Environment.NewLine, entries[0]["message"]);
			Assert.StartsWith("crawl failed<br/>" + Environment.NewLine + "&nbsp;&nbsp;System.InvalidOperationException: disk full<br/>", (string)entries[1]["message"]);
			Assert.StartsWith(DateTime.Now.ToString("yyyy-MM-dd"), (string)entries[0]["date"]);
		}

		/// <summary>
		/// Connector framework traces carry the date only in each file's header; files and entries
		/// outside the dates asked for are left out.
		/// </summary>
		[Fact]
		public void ConnectorFrameworkTracesTakeTheirHeaderDateAndAreFilteredByDate()
		{
			string dir = NewFolder("framework");
			File.WriteAllLines(Path.Combine(dir, "a.log"), new[] { "**** Trace Opened at UTC: 2026-03-01 08:00:00", "Process: crawl", "Version: 4", "08:00:01 INFO first day" });
			File.WriteAllLines(Path.Combine(dir, "b.log"), new[] { "**** Trace Opened at UTC: 2026-03-02 09:00:00", "Process: crawl", "Version: 4",
				"09:00:05 WARNING second day", "**** Trace Closed", "09:30:00 ERROR later" });

			var entries = LogParserApi.ReadEntries(dir, "*.log", "ConnectorFramework",
				@"^(?<date>\S+ \S+) (?<level>\S+) (?<message>.*)$", RallaRen.PowerTools.LogLevel.TRACE, "2026-03-02", "2026-03-02 09:10");

			var entry = Assert.Single(entries);
			Assert.Equal(("2026-03-02 09:00:05", "WARNING"), ((string)entry["date"], (string)entry["level"]));
		}

		/// <summary>
		/// Levels are read in any letter case; a level outside the five, as ULS's Medium, is not
		/// filtered out.
		/// </summary>
		[Fact]
		public void LevelsOtherThanTheFiveUpperCaseNamesAreRead()
		{
			string dir = NewFolder("uls");
			File.WriteAllLines(Path.Combine(dir, "uls.log"), new[] { "2026-03-01 08:00:01 Debug reading settings",
				"2026-03-01 08:00:02 Medium crawl started", "2026-03-01 08:00:03 Warning disk nearly full" });

			var entries = LogParserApi.ReadEntries(dir, "*.log", "SPULS",
				@"^(?<date>\S+ \S+) (?<level>\S+) (?<message>.*)$", RallaRen.PowerTools.LogLevel.INFO, null, null);

			Assert.Equal(new[] { "Medium", "Warning" }, entries.Select(e => e["level"]));
		}
	}
}
