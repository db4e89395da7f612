using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using DorbeRex.Search.Common;
using DorbeRex.Search.Common.Crawl;
using DorbeRex.Search.DataAccess;
using DorbeRex.Search.DataAccess.DbImpl;
using DorbeRex.Toolkit.Common;
using DorbeRex.Toolkit.Common.Crawl;
using Moq;
using RallaRen.Search.JobFramework.DistributedJobs;
using RallaRen.Search.Jobs;
using Xunit;
using SyncToken = DorbeRex.Search.Service.Interfaces.V4.SyncToken;

namespace Jobs.Tests
{
	/// <summary>
	/// The destination sync's folder processors (017 DistributedJobs, on DestinationSync's
	/// FolderProcessorBase) as the distributed job threads get them from DestinationSyncItemProcessorFactory
	/// for a queued item, over the crawl source and the cache database's job service (built with Moq).
	/// </summary>
	public class DistributedFolderProcessorTests
	{
		readonly Mock<IDalServiceFactory> _dal = new Mock<IDalServiceFactory> { DefaultValue = DefaultValue.Mock };
		readonly Mock<IIndexableCrawlSource> _source = new Mock<IIndexableCrawlSource>();
		readonly DestinationSyncItemProcessorFactory _factory;
		readonly DestinationSyncDistributedJobData _job;

		public DistributedFolderProcessorTests()
		{
			Logging.Configure();
			_factory = new DestinationSyncItemProcessorFactory();
			var content = new ContentItem { Id = 7, DestinationId = 3, CacheDatabaseConnectionId = 5, ConnectionId = 2 };
			Mock.Get(_dal.Object.GetContentService()).Setup(s => s.Get(7)).Returns(content);
			Mock.Get(_dal.Object.GetDestinationService()).Setup(s => s.Get(3)).Returns(new DestinationItem { Id = 3 });
			Mock.Get(_dal.Object.GetDatabaseConnectionService()).As<IDalService<DatabaseConnectionItem>>().Setup(s => s.Get(5)).Returns(new DatabaseConnectionItem());
			var destination = new Mock<IDestination>();
			destination.Setup(d => d.destID).Returns(3);
			var jobData = new JobData { JobHistoryId = 5 };
			jobData.StartOptions.ParentItemId = 7;
			_job = new DestinationSyncDistributedJobData(jobData, _factory, _dal.Object, _source.Object, destination.Object) { SyncMode = Mode.Full };
		}

		IItemProcessor Processor(DistributedJobItem item) => _factory.GetProcessor(_job, item, _job.DistributedJobService);

		[Fact]
		public void AFullSyncCrawlsTheRootIntoChildItemsForTheJobQueue()
		{
			var page = new CrawlItemCollection { moreExist = true, NextSyncToken = new SyncToken("p2"), LastUpdateDate = new DateTime(2026, 1, 2) };
			page.Add(new CrawlItem { id = "docs", subid = "", folderid = "docs", foldersubid = "s", isFolder = true });
			page.Add(new CrawlItem { id = "a.txt", subid = "", folderid = "", foldersubid = "" });
			_source.Setup(s => s.Crawl("", "", SyncToken.Empty, false, CrawlType.Full, It.IsAny<CancellationToken>())).Returns(page);
			var root = new DistributedJobItem { JobId = 5, IsFolder = true };

			var processor = Processor(root);
			var children = processor.Process(root);

			Assert.IsType<FullCrawlFolderProcessor>(processor);
			Assert.Equal(new[] { (true, "docs"), (false, "a.txt") }, children.Select(c => (c.IsFolder, CrawlItemState.Deserialize(c.Data).Id)));
			Assert.All(children, c => Assert.Equal(5, c.JobId));
			Assert.True(root.HasMorePages);
			Assert.Equal("p2", ((FolderState)CrawlItemState.Deserialize(root.Data)).PageToken.ToString());
			Mock.Get(_dal.Object.GetDestinationService()).Verify(s => s.Save(It.Is<DestinationItem>(d => d.ContentLastUpdateTime == new DateTime(2026, 1, 2))));
		}

		/// <summary>
		/// An incremental sync walks a known folder by its changes, but crawls a new folder in full;
		/// a push-mode content takes the push processor; documents always go to the item processor;
		/// and a control item of existing folders expands into the folders the cache holds under it.
		/// </summary>
		[Fact]
		public void TheFactoryPicksTheProcessorBySyncModeAndItem()
		{
			_job.SyncMode = Mode.Incremental;
			var folder = new FolderState { Id = "docs", FolderId = "docs", UniqueHash = "h" }.Serialize();
			Assert.IsType<IncrementalCrawlFolderProcessor>(Processor(new DistributedJobItem { IsFolder = true, Data = folder, Existing = true }));
			Assert.IsType<FullCrawlFolderProcessor>(Processor(new DistributedJobItem { IsFolder = true, Data = folder }));
			Assert.IsType<CrawlItemProcessor>(Processor(new DistributedJobItem { Data = new ItemState { Id = "a.txt" }.Serialize() }));
			_job.ContentSourceItem.PushIncrementalCrawlMode = true;
			Assert.IsType<PushIncrementalCrawlProcessor>(Processor(new DistributedJobItem { IsFolder = true, Data = folder, Existing = true }));

			Mock.Get(_job.DistributedJobService).Setup(s => s.GetFoldersByParent(3, 7, "h", 5)).Returns(new List<CrawledItem>
				{ new CrawledItem { SourceId = "2021", SourceSubId = "y", SourceFolderId = "reports", SourceFolderSubId = "r", UniqueHash = "h2" } });
			var control = new DistributedJobItem { IsFolder = true, Data = new ExistingFoldersState { UniqueHash = "h" }.Serialize() };
			var child = (FolderState)CrawlItemState.Deserialize(Processor(control).Process(control).Single().Data);
			Assert.Equal(("2021", "y", "reports", "r", "h2"), (child.Id, child.SubId, child.FolderId, child.FolderSubId, child.UniqueHash));
		}

		/// <summary>
		/// A push-mode content's cleanup, a queued item of its own, deletes the content's change queue up
		/// to the time its own run read the queue, also when another content's run read its queue later.
		/// </summary>
		[Fact]
		public void APushCleanupDeletesTheChangeQueueUpToItsOwnRunsStart()
		{
			var queue = new Mock<ICrawlQueueService>();
			queue.Setup(q => q.GetChangesByContent(It.IsAny<int>(), It.IsAny<DateTime>())).Returns(new List<QueuedItem>());
			_dal.Setup(d => d.GetCrawlQueueService(It.IsAny<string>())).Returns(queue.Object);
			Mock.Get(_dal.Object.GetContentService()).Setup(s => s.Get(8)).Returns(new ContentItem { Id = 8, DestinationId = 3, CacheDatabaseConnectionId = 5, ConnectionId = 2 });
			Mock.Get(_dal.Object.GetConnectionService()).Setup(s => s.Get(2)).Returns(new ConnectionItem { Id = 2 });
			DestinationSyncDistributedJobData Job(int historyId, int contentId)
			{
				var jobData = new JobData { JobHistoryId = historyId };
				jobData.StartOptions.ParentItemId = contentId;
				var job = new DestinationSyncDistributedJobData(jobData, _factory, _dal.Object, _source.Object, Mock.Of<IDestination>(d => d.destID == 3)) { SyncMode = Mode.Incremental };
				job.ContentSourceItem.PushIncrementalCrawlMode = true;
				job.PermanentChangeLogItems = new Dictionary<string, List<CrawlItem>>();
				return job;
			}
			void Process(DestinationSyncDistributedJobData job, bool cleanup)
			{
				var root = new DistributedJobItem { JobId = job.Id, IsFolder = true, Existing = true, IsCleanupRequest = cleanup, Data = new FolderState().Serialize() };
				_factory.GetProcessor(job, root, job.DistributedJobService).Process(root);
			}
			var first = Job(5, 7);

			var before = DateTime.UtcNow;
			Process(first, false);
			var after = DateTime.UtcNow;
			Thread.Sleep(20);
			Process(Job(6, 8), false);
			Process(first, true);

			queue.Verify(q => q.DeleteByContent(7, 5, It.Is<DateTime>(t => t >= before && t <= after)), Times.Once());
		}
	}
}
