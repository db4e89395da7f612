using System;
using System.Collections.Generic;
using DorbeRex.Search.Common.DynamicUi;
using DorbeRex.Search.DataAccess;
using Moq;
using RallaRen.Search.JobFramework.CommonJobs;
using RallaRen.Search.Jobs;
using Xunit;

namespace Jobs.Tests
{
	/// <summary>
	/// The log purge job as the job engine runs it (Job.Run), over the configuration database
	/// (SQL Server, not to be had here) built with Moq.
	/// </summary>
	public class LogPurgeJobTests
	{
		readonly Mock<IDalServiceFactory> _dal = new Mock<IDalServiceFactory>();
		readonly ConfigurationItem _configuration = new ConfigurationItem();
		readonly List<TimeSpan> _ages = new List<TimeSpan>();
		readonly Mock<IAuditLogService> _audit = new Mock<IAuditLogService>();
		readonly Mock<IAclGroupsService> _aclGroups = new Mock<IAclGroupsService>();

		public LogPurgeJobTests()
		{
			Logging.Configure();
			var configuration = new Mock<IConfigurationService>();
			configuration.Setup(s => s.Get()).Returns(_configuration);
			_dal.Setup(d => d.GetConfigurationService()).Returns(configuration.Object);
			var logs = new Mock<ILogService>();
			logs.Setup(s => s.Delete(It.IsAny<TimeSpan>())).Returns(3).Callback<TimeSpan>(_ages.Add);
			_dal.Setup(d => d.GetLogService()).Returns(logs.Object);
			var history = new Mock<IJobHistoryService>();
			history.Setup(s => s.Delete(It.IsAny<TimeSpan>())).Returns(2).Callback<TimeSpan>(_ages.Add);
			_dal.Setup(d => d.GetJobHistoryService()).Returns(history.Object);
			var cacheA = new DatabaseConnectionItem { Id = 1, ServerName = "a", DatabaseName = "CacheA" };
			var cacheB = new DatabaseConnectionItem { Id = 2, ServerName = "b", DatabaseName = "CacheB" };
			var databases = new Mock<IDatabaseConnectionService>();
			databases.Setup(s => s.GetAll()).Returns(new List<DatabaseConnectionItem> { cacheA, cacheB });
			databases.As<IDalService<DatabaseConnectionItem>>().Setup(s => s.Get(2)).Returns(cacheB);
			_dal.Setup(d => d.GetDatabaseConnectionService()).Returns(databases.Object);
			foreach (var (cache, count) in new[] { (cacheA, 1), (cacheB, 4) })
			{
				var crawlLog = new Mock<ICrawlLogService>();
				crawlLog.Setup(s => s.RemoveOldEntries(It.IsAny<TimeSpan>())).Returns(count);
				_dal.Setup(d => d.GetCrawlLogService(cache.ConnectionString)).Returns(crawlLog.Object);
			}
			var reports = new Mock<IReportCrawlDataService>();
			reports.Setup(s => s.DeleteCascade(It.IsAny<TimeSpan>())).Returns(5);
			_dal.Setup(d => d.GetReportCrawlDataService()).Returns(reports.Object);
			_audit.Setup(s => s.Delete(It.IsAny<TimeSpan>())).Returns(6).Callback<TimeSpan>(_ages.Add);
			_dal.Setup(d => d.GetAuditLogService(cacheB.ConnectionString)).Returns(_audit.Object);
			_dal.Setup(d => d.GetAclGroupsService()).Returns(_aclGroups.Object);
		}

		LogPurgeJob Job(params (string Id, object Value)[] parameters)
		{
			var job = new LogPurgeJob(_dal.Object) { JobData = new JobData() };
			job.JobData.StartOptions.Title = "Purge";
			foreach (var (id, value) in parameters)
				job.JobData.StartOptions.CustomParameters[id] = value;
			return job;
		}

		[Fact]
		public void DefaultRunPurgesLogsHistoryEachCacheAndReportsOlderThanThirtyDays()
		{
			var job = Job();
			job.Run();

			Assert.Equal("Purged 3 log entries. Purged 2 history entries. Purged 1 log entries from CacheA at a. "
				+ "Purged 4 log entries from CacheB at b. Purged 5 crawl report entries.", job.StatusMessage);
			Assert.All(_ages, age => Assert.Equal(TimeSpan.FromDays(30), age));
			_audit.VerifyNoOtherCalls();
			_aclGroups.VerifyNoOtherCalls();
		}

		[Fact]
		public void SwitchesAndAgeFromTheStartOptionsChooseWhatIsPurged()
		{
			var job = Job(("MaxAge", new TimeSpanParameterValue(2, TimeUnit.Weeks)), ("DeleteJobHistory", false),
				("DeleteCrawlLogs", false), ("DeleteCrawlReports", false), ("DeleteAuditLogs", true), ("DeleteAclGroups", true));
			job.Run();
			Assert.Equal("Purged 3 log entries. Audit logging is disabled in configuration, skipping audit log purge.", job.StatusMessage);
			_aclGroups.Verify(s => s.DeleteUnusedAclGroups(), Times.Once);

			// With audit logging on, the entries go from the audit database the configuration names.
			_configuration.EnableAuditLogging = true;
			_configuration.AuditCacheDatabaseConnectionId = 2;
			job = Job(("MaxAge", new TimeSpanParameterValue(2, TimeUnit.Weeks)), ("DeleteLogs", false), ("DeleteJobHistory", false),
				("DeleteCrawlLogs", false), ("DeleteCrawlReports", false), ("DeleteAuditLogs", true));
			job.Run();
			Assert.Equal("Purged 6 audit log entries.", job.StatusMessage);
			Assert.All(_ages, age => Assert.Equal(TimeSpan.FromDays(14), age));
		}
	}
}
