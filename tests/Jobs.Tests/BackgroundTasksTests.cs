using System;
using System.Collections.Generic;
using System.Linq;
using DorbeRex.Search.Common;
using DorbeRex.Search.Common.TargetSystems;
using DorbeRex.Search.DataAccess;
using DorbeRex.Search.Service.Interfaces.V4;
using DorbeRex.Toolkit.SearchJobs;
using Moq;
using RallaRen.Search.JobFramework.BackgroundTasks;
using RallaRen.Search.JobFramework.DistributedJobs;
using RallaRen.Search.Jobs;
using Search.Performance;
using Xunit;
using ConnectorFactory = DorbeRex.Search.Service.Interfaces.ConnectorFactory;

namespace Jobs.Tests
{
	/// <summary>
	/// The background tasks as the web app runs them (TaskFactory creates them, Start runs them on
	/// their own thread, TaskFinished signals the end), over the configuration database
	/// (SQL Server, not to be had here) built with Moq.
	/// </summary>
	public class BackgroundTasksTests
	{
		readonly Mock<IDalServiceFactory> _dal = new Mock<IDalServiceFactory>();
		readonly Mock<IContentSourceMetadataPropertyService> _properties = new Mock<IContentSourceMetadataPropertyService>();
		readonly Mock<IContentService<ContentItem>> _contents = new Mock<IContentService<ContentItem>>();
		readonly List<ContentMetadataItem> _saved = new List<ContentMetadataItem>();

		public BackgroundTasksTests()
		{
			Logging.Configure();
			_dal.Setup(d => d.GetContentSourceMetadataPropertyService()).Returns(_properties.Object);
			_dal.Setup(d => d.GetContentService()).Returns(_contents.Object);
			_properties.Setup(s => s.Save(It.IsAny<ContentMetadataItem>())).Callback<ContentMetadataItem>(_saved.Add);
		}

		static void Run(BackgroundTask task)
		{
			task.Start();
			Assert.True(task.TaskFinished.WaitOne(TimeSpan.FromSeconds(10)));
			Assert.Null(task.Error);
			Assert.False(task.IsWorking);
			Assert.Equal(1, task.Progress);
		}

		static ContentMetadataItem Property(int id, int contentSourceId, string title)
		{
			return new ContentMetadataItem { Id = id, ContentSourceId = contentSourceId, Title = title };
		}

		[Fact]
		public void ImportMetadataCopiesOnlyTitlesTheTargetLacksAsNewProperties()
		{
			_properties.Setup(s => s.GetAllContentMetadataByContent(1)).Returns(new[] { Property(10, 1, "Author"), Property(11, 1, "Size") });
			_properties.Setup(s => s.GetAllContentMetadataByContent(2)).Returns(new[] { Property(20, 2, "Size") });

			Run(new TaskFactory(_dal.Object).ImportMetadataTask(2, 1, new TargetSystemMetadataGenerationSettings()));

			var copy = Assert.Single(_saved);
			Assert.Equal("Author", copy.Title);
			Assert.Equal(2, copy.ContentSourceId);
			Assert.True(copy.IsNew);
		}

		[Fact]
		public void PurgeDeletesTheContentSourcesMetadata()
		{
			Run(new TaskFactory(_dal.Object).PurgeContentSourceMetadataTask(7));

			_properties.Verify(s => s.DeleteByContentSource(7), Times.Once());
		}

		[Fact]
		public void SettingMasterContentSavesTheLink()
		{
			var content = new ContentItem { Id = 3 };
			_contents.Setup(s => s.Get(3)).Returns(content);

			Run(new TaskFactory(_dal.Object).MasterContentTask(3, 9));

			_contents.Verify(s => s.Save(It.Is<ContentItem>(c => c == content && c.MasterContentId == 9)), Times.Once());
		}

		[Fact]
		public void UnsettingMasterContentClonesTheMastersMetadataThenKeepsItsOwn()
		{
			var content = new ContentItem { Id = 3, MasterContentId = 9 };
			_contents.Setup(s => s.Get(3)).Returns(content);
			var own = Property(30, 3, "Owner");
			_properties.Setup(s => s.GetAllContentMetadataByContent(3)).Returns(new[] { own });
			var calls = new List<string>();
			_properties.Setup(s => s.DeleteByContentSource(3)).Callback(() => calls.Add("delete"));
			_properties.Setup(s => s.CloneContentSourceMetadata(9, 3)).Callback(() => calls.Add("clone"));

			Run(new TaskFactory(_dal.Object).UnsetMasterContentTask(3, true));

			_contents.Verify(s => s.Save(It.Is<ContentItem>(c => c == content && c.MasterContentId == null)), Times.Once());
			Assert.Equal(new[] { "delete", "clone" }, calls);
			Assert.Same(own, Assert.Single(_saved));
		}

		/// <summary>
		/// The security test bench load (the web app's script page) builds the connection's crawl source
		/// by its type name and lists the groups or users of the script connector site's Sample
		/// sub-connector; a connector claiming mailboxes needs an active datastore first.
		/// </summary>
		[Fact]
		public void SecurityTestBenchLoadListsTheConnectionsGroupsUnlessItLacksAnActiveMailbox()
		{
			const string Sample = "http://127.0.0.1:8014/SubConnector.asmx?Name=Sample";
			var connector = ConnectorFactory.CreateConnector<IConnector>(Sample);
			var discovery = connector.Describe();
			var connection = new WsConnectionItem
			{
				Id = 7, ServicePath = Sample, WsDiscoveryXml = SerializationHelpers.Serialize(discovery),
				WSDataStoreValue = SerializationHelpers.Serialize(connector.GetAvailableDatastores(new ConnectionInfo(), null, null, null, null, null, false, new CommonRequestParameters()))
			};
			var connections = new Mock<IConnectionService<ConnectionItem>>();
			connections.Setup(s => s.Get(7)).Returns(connection);
			_dal.Setup(d => d.GetConnectionService()).Returns(connections.Object);
			var datastores = new Mock<IMailboxService>();
			datastores.Setup(s => s.GetMailboxesByConnectionId(7)).Returns(new[] { new DatastoreItem { IsActive = false } });
			_dal.Setup(d => d.GetDatastoreService()).Returns(datastores.Object);

			var groups = (SecurityTestBenchLoadTask)new TaskFactory(_dal.Object).LoadDataTask(7, true);
			groups.Start();
			Assert.True(groups.TaskFinished.WaitOne(TimeSpan.FromSeconds(30)));
			Assert.Null(groups.Error);
			Assert.Equal(("sample-readers", "Sample Readers"), groups.Result.Select(g => (g.UniqueId, g.Name)).Single());

			discovery.MailBoxes = true;
			connection.WsDiscoveryXml = SerializationHelpers.Serialize(discovery);
			var users = new TaskFactory(_dal.Object).LoadDataTask(7, false);
			users.Start();
			Assert.True(users.TaskFinished.WaitOne(TimeSpan.FromSeconds(30)));
			Assert.StartsWith("Security sync terminated. Reason: No active Datastore.", users.Error.Message);
		}

		/// <summary>
		/// A content source's job as the cmdlets start it (SearchJobsContext, the content's job
		/// provider, Start through the job engine), read as the background task it also is.
		/// </summary>
		IBackgroundTask StartContentJob(JobHistoryItem latestHistory)
		{
			_contents.Setup(s => s.Get(3)).Returns(new ContentItem { Id = 3, Title = "Docs" });
			var definitions = new Mock<IJobDefinitionService>();
			definitions.Setup(s => s.GetByType(JobType.ContentSource)).Returns(new[] { new JobDefinitionItem { Id = 9, Title = "Crawl" } });
			_dal.Setup(d => d.GetJobDefinitionService()).Returns(definitions.Object);
			var histories = new Mock<IJobHistoryService>();
			histories.Setup(s => s.GetLatest("job-1")).Returns(latestHistory);
			_dal.Setup(d => d.GetJobHistoryService()).Returns(histories.Object);
			var engine = new Mock<IJobEngine>();
			engine.Setup(e => e.AddJob(It.IsAny<JobStartOptions>())).Returns("job-1");

			var job = new SearchJobsContext(_dal.Object, engine.Object).GetJobProviderFactory().GetContentJobProviderById(3).GetJob("Crawl");
			job.Start(new JobStartOptions());
			return job;
		}

		[Fact]
		public void AStartedJobReportsAnErrorOnlyWhenItsRunHasOne()
		{
			Assert.Null(StartContentJob(null).Error);
			Assert.Null(StartContentJob(new JobHistoryItem { Status = JobStatus.Completed }).Error);
			Assert.Equal("Crawl failed", StartContentJob(new JobHistoryItem { Status = JobStatus.Failed, ErrorDetails = "Crawl failed" }).Error.Message);
		}

		[Fact]
		public void AStartedJobIsWorkingUntilItsRunHasEnded()
		{
			var job = StartContentJob(null);
			var data = (JobData)job.GetType().GetProperty("Job").GetValue(job);

			data.DisplayStatus = DisplayJobStatus.Running;
			Assert.True(job.IsWorking);
			data.DisplayStatus = DisplayJobStatus.Completed;
			Assert.False(job.IsWorking);
			data.DisplayStatus = DisplayJobStatus.Failed;
			Assert.False(job.IsWorking);
		}

		[Fact]
		public void DistributedJobManagerThreadsTakeTheQueuedItemAndFinishTheJob()
		{
			var history = new JobHistoryItem { Id = 5, Status = JobStatus.Running };
			var histories = new Mock<IJobHistoryService>();
			histories.Setup(s => s.Get(5)).Returns(history);
			_dal.Setup(d => d.GetJobHistoryService()).Returns(histories.Object);
			_contents.Setup(s => s.Get(1)).Returns(new ContentItem { Id = 1, Title = "Content" });
			var destination = new DestinationItem { Id = 2, LastSynchronized = DateTime.UtcNow };
			var destinations = new Mock<IDestinationService>();
			destinations.Setup(s => s.Get(2)).Returns(destination);
			_dal.Setup(d => d.GetDestinationService()).Returns(destinations.Object);
			var crawlLog = new Mock<ICrawlLogService>();
			crawlLog.Setup(s => s.GetCrawlStatistics(2, 1, 5)).Returns(new CrawlStatistics());
			_dal.Setup(d => d.GetCrawlLogService(It.IsAny<string>())).Returns(crawlLog.Object);
			_dal.Setup(d => d.GetDistributedJobService(It.IsAny<string>())).Returns(new Mock<IDistributedJobService>().Object);

			var root = new DistributedJobItem { JobId = 5, ItemId = 1, IsFolder = true, Data = "root" };
			var queue = new Queue<List<DistributedJobItem>>(new[] { new List<DistributedJobItem> { root } });
			var service = new Mock<IDistributedJobService>();
			service.Setup(s => s.GetBatch(5, 10, 10, 1, It.IsAny<bool>())).Returns(() => queue.Count > 0 ? queue.Dequeue() : new List<DistributedJobItem>());
			service.Setup(s => s.GetExistingItems(1, 2, It.IsAny<List<string>>())).Returns(new Dictionary<string, ExistingItem>());
			service.Setup(s => s.GetJobState(5)).Returns(DistributedJobState.NoItems);
			service.Setup(s => s.GetServerTimeUtc()).Returns(() => DateTime.UtcNow);
			var children = new List<DistributedJobItem> { new DistributedJobItem { JobId = 5, ItemId = 2, Data = "child" } };
			var processor = new Mock<IItemProcessor>();
			processor.Setup(p => p.Process(root)).Returns(children);
			var processors = new Mock<IItemProcessorFactory>();
			var job = new DistributedJobData(new JobData { JobHistoryId = 5 }, processors.Object, 1, 2)
			{
				ContentId = 1, MaxThreadCount = 2, DistributedJobService = service.Object,
				CacheDbConnectionItem = new DatabaseConnectionItem { ServerName = "cache", DatabaseName = "Cache" }
			};
			processors.Setup(f => f.GetProcessor(job, root, service.Object)).Returns(processor.Object);
			var configuration = new Mock<IDistributedJobsConfiguration>();
			configuration.Setup(c => c.MaxThreadCount).Returns(2);
			configuration.Setup(c => c.FolderBatchSize).Returns(10);
			configuration.Setup(c => c.NonFolderBatchSize).Returns(10);

			var manager = new DistributedJobManager(_dal.Object, 1, configuration.Object, new Mock<IPerformanceCounterWrapper>().Object, false);
			Exception fatal = null;
			manager.FatalError += (sender, e) => fatal = e;
			manager.AddJob(job);
			var finished = job.JobFinished.WaitOne(TimeSpan.FromSeconds(20));
			manager.Stop();

			Assert.Null(fatal);
			Assert.True(finished);
			service.Verify(s => s.AddRootItem(5, 2, 1, false), Times.Once());
			service.Verify(s => s.AddJobItemsInChunks(5, root, children), Times.Once());
			Assert.Equal(JobStatus.Completed, history.Status);
			Assert.Equal("Completed", destination.LastSyncStatus);
			Assert.NotNull(history.CrawlStatistics);
		}
	}
}
