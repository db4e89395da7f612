using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DorbeRex.Search.Common.Targets;
using DorbeRex.Search.DataAccess;
using DorbeRex.Search.Service.Interfaces.V4;
using DorbeRex.Toolkit.Common;
using Moq;
using Quartz;
using RallaRen.Search.JobFramework;
using RallaRen.Search.JobFramework.CrawlJobs;
using RallaRen.Search.JobFramework.DistributedJobs;
using RallaRen.Search.Jobs;
using RallaRen.Search.Jobs.Quartz;
using RallaRen.Search.Jobs.Quartz.Server;
using Search.Performance;
using Xunit;
using ConnectorFactory = DorbeRex.Search.Service.Interfaces.ConnectorFactory;

namespace Jobs.Tests
{
	/// <summary>
	/// The Quartz job (019 QuartzJob) as the scheduler fires it: it opens a Running history row,
	/// creates the job its definition's handler names (here the default data's Log Purge row), runs it
	/// under the job monitor and closes the row Completed, or Error with the failure's messages. The
	/// configuration database (SQL Server, not to be had here) is built with Moq; the monitor is
	/// created as StartupPlugin creates it.
	/// </summary>
	public class QuartzJobTests
	{
		readonly Mock<IDalServiceFactory> _dal = new Mock<IDalServiceFactory> { DefaultValue = DefaultValue.Mock };
		readonly List<JobHistoryItem> _rows = new List<JobHistoryItem>();

		public QuartzJobTests()
		{
			Logging.Configure();
			Mock.Get(_dal.Object.GetConfigurationService()).Setup(s => s.Get()).Returns(new ConfigurationItem());
			Mock.Get(_dal.Object.GetJobDefinitionService()).Setup(s => s.Get(1)).Returns(new JobDefinitionItem
				{ Id = 1, Type = JobType.Application, Title = "Log Purge", Handler = "RallaRen.Search.JobFramework.CommonJobs.LogPurgeJob,RallaRen.Search.JobFramework" });
			var history = Mock.Get(_dal.Object.GetJobHistoryService());
			history.Setup(s => s.Create()).Returns(() => new JobHistoryItem { Id = 90 + _rows.Count });
			history.Setup(s => s.Save(It.IsAny<JobHistoryItem>())).Callback<JobHistoryItem>(row => { if (!_rows.Contains(row)) _rows.Add(row); });
			history.Setup(s => s.GetLatest("purge-1")).Returns(() => _rows[_rows.Count - 1]);
			history.Setup(s => s.Get(90)).Returns(() => _rows[0]);
			lock (typeof(JobMonitoringThread))
				if (JobMonitoringThread.Instance == null)
					JobMonitoringThread.Create(new Mock<IDalServiceFactory> { DefaultValue = DefaultValue.Mock }.Object, "test", new Mock<IJobEngine>().Object);
		}

		JobHistoryItem Fire(int definitionId = 1, int? parentItemId = null)
		{
			var options = new JobStartOptions { Title = "Purge", JobDefinitionId = definitionId, ParentItemId = parentItemId };
			foreach (var id in new[] { "DeleteJobHistory", "DeleteCrawlLogs", "DeleteCrawlReports" })
				options.CustomParameters[id] = false;
			var map = new JobDataMap();
			map.SetJobParameters(new PersistedJobParameters(options));
			var detail = JobBuilder.Create<QuartzJob>().WithIdentity("purge-1").WithDescription("Purge").UsingJobData(map).Build();
			var scheduler = new Mock<IScheduler>();
			scheduler.Setup(s => s.Context).Returns(new SchedulerContext());
			SchedulerContextHelper.SetDalServiceFactory(scheduler.Object.Context, _dal.Object);
			scheduler.Setup(s => s.GetTriggerState(It.IsAny<TriggerKey>(), It.IsAny<CancellationToken>())).Returns(Task.FromResult(TriggerState.Normal));
			var trigger = new Mock<ITrigger>();
			trigger.Setup(t => t.GetPreviousFireTimeUtc()).Returns(DateTimeOffset.UtcNow);
			var context = new Mock<IJobExecutionContext>();
			context.Setup(c => c.Scheduler).Returns(scheduler.Object);
			context.Setup(c => c.JobDetail).Returns(detail);
			context.Setup(c => c.MergedJobDataMap).Returns(detail.JobDataMap);
			context.Setup(c => c.Trigger).Returns(trigger.Object);

			Assert.True(new QuartzJob().Execute(context.Object).Wait(TimeSpan.FromSeconds(30)));
			return Assert.Single(_rows);
		}

		[Fact]
		public void ARunIsRecordedRunningThenCompletedWithTheJobsStatusMessage()
		{
			var logs = Mock.Get(_dal.Object.GetLogService());
			logs.Setup(s => s.Delete(It.IsAny<TimeSpan>())).Returns(() =>
			{
				Assert.Equal(JobStatus.Running, Assert.Single(_rows).Status);
				return 3;
			});

			var row = Fire();

			Assert.Equal((JobStatus.Completed, "Purged 3 log entries."), (row.Status, row.StatusMessage));
			Assert.Equal(("Purge", "purge-1"), (row.JobTitle, row.JobId));
			Assert.NotNull(row.EndTime);
		}

		[Fact]
		public void AFailingRunIsRecordedAsErrorWithItsMessagesJoined()
		{
			Mock.Get(_dal.Object.GetLogService()).Setup(s => s.Delete(It.IsAny<TimeSpan>()))
				.Throws(new InvalidOperationException("purge failed", new TimeoutException("log table locked")));

			var row = Fire();

			Assert.Equal((JobStatus.Error, "purge failed - log table locked"), (row.Status, row.ErrorDetails));
		}

		/// <summary>
		/// A definition whose handler names no job type: the job cannot be created, and the Running
		/// row opened for the run is closed as Error with the reason.
		/// </summary>
		[Fact]
		public void AJobThatCannotBeCreatedIsRecordedAsError()
		{
			Mock.Get(_dal.Object.GetJobDefinitionService()).Setup(s => s.Get(3)).Returns(new JobDefinitionItem
				{ Id = 3, Type = JobType.Application, Title = "Missing", Handler = "RallaRen.Search.JobFramework.CommonJobs.MissingJob,RallaRen.Search.JobFramework" });

			var row = Fire(3);

			Assert.Equal(JobStatus.Error, row.Status);
			Assert.NotNull(row.EndTime);
			Assert.Contains("MissingJob", row.ErrorDetails);
		}

		/// <summary>
		/// The default data's "Target Incremental Update" row names a distributed job (not a Job): it
		/// builds the crawl source (the script connector site's Sample sub-connector) and the null
		/// target, and hands the content to the distributed job manager, created as StartupPlugin
		/// creates it, which queues the content's root item and, its queue being empty, finishes the
		/// job with its crawl statistics.
		/// </summary>
		[Fact]
		public void ATargetUpdateHandsTheContentToTheDistributedJobManager()
		{
			const string Sample = "http://127.0.0.1:8014/SubConnector.asmx?Name=Sample";
			var connector = ConnectorFactory.CreateConnector<IConnector>(Sample);
			var connection = new WsConnectionItem
			{
				Id = 7, ServicePath = Sample, WsDiscoveryXml = SerializationHelpers.Serialize(connector.Describe()),
				WSDataStoreValue = SerializationHelpers.Serialize(connector.GetAvailableDatastores(new ConnectionInfo(), null, null, null, null, null, false, new CommonRequestParameters()))
			};
			Mock.Get(_dal.Object.GetConnectionService()).Setup(s => s.Get(7)).Returns(connection);
			Mock.Get(_dal.Object.GetContentService()).Setup(s => s.Get(3)).Returns(new WsContentItem { Id = 3, ConnectionId = 7, DestinationId = 2, Title = "Sample files", TargetIndex = "docs" });
			Mock.Get(_dal.Object.GetDestinationService()).Setup(s => s.Get(2)).Returns(new DestinationItem { Id = 2, MaxSyncThreads = 1, Handler = "RallaRen.Search.Targets.NullTarget.Processor, RallaRen.Search.Targets.NullTarget, Version=1.0.0.0, Culture=neutral, PublicKeyToken=null" });
			Mock.Get(_dal.Object.GetJobHistoryService()).Setup(s => s.GetLatestCompletedCrawlEntry(3)).Returns((JobHistoryItem)null);
			Mock.Get(_dal.Object.GetJobDefinitionService()).Setup(s => s.Get(2)).Returns(new JobDefinitionItem
				{ Id = 2, Type = JobType.ContentSource, Title = "Target Incremental Update", Handler = "RallaRen.Search.JobFramework.DistributedJobs.DistributedDestinationIncrementalUpdateJob,RallaRen.Search.JobFramework" });
			var crawlLog = new Mock<ICrawlLogService>();
			crawlLog.Setup(s => s.GetCrawlStatistics(2, 3, 90)).Returns(new CrawlStatistics());
			_dal.Setup(d => d.GetCrawlLogService(It.IsAny<string>())).Returns(crawlLog.Object);
			var queue = new Mock<IDistributedJobService>();
			// The target counts as initialized already (by another service of the farm): only its id is set.
			queue.Setup(s => s.ManageTargetInitalization(90, It.IsAny<Action>(), It.IsAny<Action>())).Callback<int, Action, Action>((id, farmInit, localInit) => localInit());
			queue.Setup(s => s.GetBatch(90, 10, 10, 1, It.IsAny<bool>())).Returns(new List<DistributedJobItem>());
			queue.Setup(s => s.GetJobState(90)).Returns(DistributedJobState.NoItems);
			_dal.Setup(d => d.GetDistributedJobService(It.IsAny<string>())).Returns(queue.Object);
			var configuration = new Mock<IDistributedJobsConfiguration>();
			configuration.Setup(c => c.MaxThreadCount).Returns(1);
			configuration.Setup(c => c.HertbeatPeriod).Returns(30);
			configuration.Setup(c => c.FolderBatchSize).Returns(10);
			configuration.Setup(c => c.NonFolderBatchSize).Returns(10);
			DistributedJobManager.Create(_dal.Object, 1, configuration.Object, new Mock<IPerformanceCounterWrapper>().Object);

			var row = Fire(2, 3);

			queue.Verify(s => s.AddRootItem(90, 2, 3, true), Times.Once());
			Assert.NotNull(row.CrawlStatistics);
		}

		/// <summary>
		/// The default data's crawl job definition (CrawlJob): QuartzJob records the content on the
		/// history row and gives the job the content's queue (the cache database's crawl job service)
		/// and the crawl service client; the job initialises the null target, seeds the queue with the
		/// content's root item and writes it back, then the cleanup item that ends the crawl. The
		/// client finds no crawl service here (its URL and secret come from the configuration
		/// database), so both items come back failed.
		/// </summary>
		[Fact]
		public void AContentCrawlRunsTheCrawlJobThroughTheContentsQueue()
		{
			var crawl = LoadJobsTests.DefaultJobDefinitions().Values.Single(d => d.Handler.Contains("CrawlJob"));
			Mock.Get(_dal.Object.GetJobDefinitionService()).Setup(s => s.Get(crawl.Id)).Returns(crawl);
			Mock.Get(_dal.Object.GetContentService()).Setup(s => s.Get(3)).Returns(new ContentItem { Id = 3, DestinationId = 2, Title = "Sample files", TargetIndex = "docs" });
			var nullTarget = new TargetPluginResolver().Load().Single(p => p.Title == "Null Target").Handler;
			Mock.Get(_dal.Object.GetDestinationService()).Setup(s => s.Get(2)).Returns(new DestinationItem { Id = 2, MaxSyncThreads = 1, Handler = nullTarget });
			var queue = new Mock<ICrawlJobService> { DefaultValue = DefaultValue.Mock };
			queue.SetupSequence(s => s.GetBatch(90, It.IsAny<int>(), It.IsAny<bool>()))
				.Returns(new[] { new CrawlJobItem { JobHistoryId = 90, ItemId = 1, IsFolder = true } })
				.Returns(new[] { new CrawlJobItem { JobHistoryId = 90, IsFolder = true, IsCleanupRequest = true } });
			_dal.Setup(d => d.GetCrawlJobService(It.IsAny<string>())).Returns(queue.Object);
			CrawlJob.PerformanceCounterWrapper = new Mock<IPerformanceCounterWrapper>().Object;

			var row = Fire(crawl.Id, 3);

			Assert.Equal((3, JobStatus.Completed, "2 items processed, 2 failed."), (row.ContentId, row.Status, row.StatusMessage));
			queue.Verify(s => s.AddRootItem(90, 2, 3, false));
			queue.Verify(s => s.UpdateQueueItemAndAddChildren(90, 2, 3, false, It.Is<CrawlJobItem>(i => i.IsFailed), It.IsAny<IEnumerable<CrawlJobItem>>()), Times.Exactly(2));
		}
	}
}
