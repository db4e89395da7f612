using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using DorbeRex.Search.DataAccess;
using DorbeRex.Toolkit.Common.Crawl;
using Moq;
using RallaRen.Search.JobFramework.CrawlJobs;
using RallaRen.Search.Jobs;
using Xunit;

namespace Jobs.Tests
{
	/// <summary>
	/// The crawl job as the job engine runs it (Job.Run): the root item goes into an in-memory item
	/// queue, batches go to a crawl service (built with Moq) that stands for the source and answers
	/// each item with its children, and every result comes back to the queue until it runs dry.
	/// The configuration database (SQL Server, not to be had here) is built with Moq.
	/// </summary>
	public class CrawlJobTests
	{
		const int HistoryId = 40, ContentId = 7, DestinationId = 3;

		readonly Mock<IDalServiceFactory> _dal = new Mock<IDalServiceFactory>();
		readonly Mock<IDestination> _destination = new Mock<IDestination>();
		readonly Mock<IDestinationFactory> _destinations = new Mock<IDestinationFactory>();
		readonly Mock<ICrawlServiceClient> _crawlService = new Mock<ICrawlServiceClient>();
		readonly ConcurrentBag<ItemProcessingParameters> _sent = new ConcurrentBag<ItemProcessingParameters>();
		readonly MemoryQueue _queue = new MemoryQueue();

		/// <summary>
		/// The source's tree: item id to its children (ids above 100 are documents).
		/// </summary>
		readonly Dictionary<int, int[]> _tree = new Dictionary<int, int[]>
		{
			{ 1, new[] { 2, 101 } },
			{ 2, new[] { 3, 102, 103 } },
			{ 3, new int[0] },
		};

		public CrawlJobTests()
		{
			Logging.Configure();
			var configuration = new Mock<IConfigurationService>();
			configuration.Setup(s => s.Get()).Returns(new ConfigurationItem());
			_dal.Setup(d => d.GetConfigurationService()).Returns(configuration.Object);
			var content = new ContentItem { Id = ContentId, Title = "Files", DestinationId = DestinationId, CacheDatabaseConnectionId = 5 };
			var contents = new Mock<IContentService<ContentItem>>();
			contents.Setup(s => s.Get(ContentId)).Returns(content);
			_dal.Setup(d => d.GetContentService()).Returns(contents.Object);
			var destinationItem = new DestinationItem { Id = DestinationId, Handler = "Test.Destination", MaxSyncThreads = 2 };
			var destinationService = new Mock<IDestinationService>();
			destinationService.Setup(s => s.Get(DestinationId)).Returns(destinationItem);
			_dal.Setup(d => d.GetDestinationService()).Returns(destinationService.Object);
			_destinations.Setup(f => f.Create("Test.Destination", content, _dal.Object)).Returns(_destination.Object);
			_crawlService.Setup(c => c.ProcessCrawlItem(It.IsAny<ItemProcessingParameters>(), It.IsAny<CancellationToken>()))
				.Returns<ItemProcessingParameters, CancellationToken>((p, token) =>
				{
					_sent.Add(p);
					var item = p.CrawlJobItem;
					item.Status = CrawlItemStatus.Finished;
					return new ProcessCrawlItemResult
					{
						CrawlJobItem = item,
						ChildCrawlJobItems = _tree.TryGetValue(item.ItemId, out var children)
							? children.Select(id => new CrawlJobItem { JobHistoryId = HistoryId, ItemId = id, IsFolder = id < 100 }).ToList()
							: null
					};
				});
		}

		CrawlJob Job(bool recovering = false)
		{
			var job = new CrawlJob(_dal.Object)
			{
				JobData = new JobData { JobHistoryId = HistoryId, Recovering = recovering },
				CrawlJobItemQueue = _queue,
				CrawlServiceClient = _crawlService.Object,
				DestinationFactory = _destinations.Object,
				MinBatchSize = 2,
				MaxBatchSize = 3
			};
			job.JobData.StartOptions.Title = "Crawl";
			job.JobData.StartOptions.ParentItemId = ContentId;
			return job;
		}

		[Fact]
		public void CrawlsFromTheRootThroughEveryChildTheSourceGivesBackIntoTheQueue()
		{
			var job = Job();
			job.Run();

			Assert.Equal("6 items processed, 0 failed.", job.StatusMessage);
			_destination.VerifySet(d => d.destID = DestinationId);
			_destination.Verify(d => d.Init(), Times.Once);
			Assert.Equal(new[] { HistoryId }, _queue.Inits);
			Assert.Equal(new[] { 1, 2, 3, 101, 102, 103 }, _sent.Select(p => p.CrawlJobItem.ItemId).OrderBy(i => i));
			Assert.Equal(new[] { 1, 2, 3, 101, 102, 103 }, _queue.Finished.Keys.OrderBy(i => i));
			Assert.All(_queue.Finished.Values, item => Assert.Equal(CrawlItemStatus.Finished, item.Status));
			Assert.All(_sent, p =>
			{
				Assert.Equal(HistoryId, p.JobHistoryId);
				Assert.Equal(ContentId, p.ContentId);
				Assert.Equal(DestinationId, p.DestinationId);
				Assert.Equal(5, p.CacheDatabaseConnectionId);
				Assert.Equal(CrawlJobType.Full, p.CrawlJobType);
			});
		}

		[Fact]
		public void AnItemTheCrawlServiceFailsOnIsWrittenBackFailedWithoutChildren()
		{
			_crawlService.Setup(c => c.ProcessCrawlItem(It.Is<ItemProcessingParameters>(p => p.CrawlJobItem.ItemId == 2), It.IsAny<CancellationToken>()))
				.Throws(new InvalidOperationException("source unreachable"));
			var job = Job();
			job.Run();

			Assert.Equal("3 items processed, 1 failed.", job.StatusMessage);
			var failed = _queue.Finished[2];
			Assert.True(failed.IsFailed);
			Assert.False(failed.HasMorePages);
			Assert.Equal(CrawlItemStatus.Failed, failed.Status);
			Assert.Equal("source unreachable", failed.StatusMessage);
			Assert.Equal(new[] { 1, 2, 101 }, _queue.Finished.Keys.OrderBy(i => i));
		}

		[Fact]
		public void ARecoveringJobGoesOnFromWhatTheQueueHoldsWithoutASecondRootOrDestinationInit()
		{
			_queue.Leftover(new CrawlJobItem { JobHistoryId = HistoryId, ItemId = 2, IsFolder = true });
			var job = Job(recovering: true);
			job.Run();

			Assert.Equal("4 items processed, 0 failed.", job.StatusMessage);
			Assert.Equal(0, _queue.Roots);
			_destinations.VerifyNoOtherCalls();
			Assert.Equal(new[] { 2, 3, 102, 103 }, _queue.Finished.Keys.OrderBy(i => i));
		}

		/// <summary>
		/// An in-memory item queue: items handed out stay batched until written back.
		/// </summary>
		class MemoryQueue : ICrawlJobItemQueue
		{
			readonly Queue<CrawlJobItem> _new = new Queue<CrawlJobItem>();
			readonly HashSet<int> _batched = new HashSet<int>();
			public readonly List<int> Inits = new List<int>();
			public readonly Dictionary<int, CrawlJobItem> Finished = new Dictionary<int, CrawlJobItem>();

			public int Roots;

			public void Leftover(CrawlJobItem item) => _new.Enqueue(item);

			public void Init(int jobHistoryId) => Inits.Add(jobHistoryId);

			public void AddRootItem(int jobHistoryId, int destinationId, int contentId, bool isIncremental)
			{
				Assert.Equal(HistoryId, jobHistoryId);
				Assert.Equal(DestinationId, destinationId);
				Assert.Equal(ContentId, contentId);
				Assert.False(isIncremental);
				Roots++;
				_new.Enqueue(new CrawlJobItem { JobHistoryId = jobHistoryId, ItemId = 1, IsFolder = true });
			}

			public IEnumerable<CrawlJobItem> GetBatch(int maxBatchSize, out bool noMoreItems)
			{
				Assert.InRange(maxBatchSize, 1, 3);
				var batch = new List<CrawlJobItem>();
				while (batch.Count < maxBatchSize && _new.Count > 0)
				{
					var item = _new.Dequeue();
					item.Status = CrawlItemStatus.Batched;
					_batched.Add(item.ItemId);
					batch.Add(item);
				}
				noMoreItems = _new.Count == 0 && _batched.Count == 0;
				return batch;
			}

			public void UpdateItem(int jobHistoryId, int destinationId, int contentId, bool isIncremental, CrawlJobItem crawlItem, IEnumerable<CrawlJobItem> childCrawlItems)
			{
				Assert.True(_batched.Remove(crawlItem.ItemId), "item written back that was not batched");
				Finished.Add(crawlItem.ItemId, crawlItem);
				foreach (var child in childCrawlItems)
					_new.Enqueue(child);
			}

			public void ResetBatch() => throw new NotSupportedException();

			public void Clear() => throw new NotSupportedException();
		}
	}
}
