using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using DorbeRex.Search.Common;
using DorbeRex.Search.Common.Crawl;
using DorbeRex.Search.DataAccess;
using DorbeRex.Search.DataAccess.DbImpl;
using DorbeRex.Toolkit.Common;
using DorbeRex.Toolkit.Common.Crawl;
using Moq;
using RallaRen.Search.JobFramework.CrawlJobs;
using RallaRen.Search.Jobs;
using Xunit;
using SyncToken = DorbeRex.Search.Service.Interfaces.V4.SyncToken;

namespace Jobs.Tests
{
	/// <summary>
	/// The crawl job's folder processor (017 FullEnumerationFolderProcessor on FolderProcessorBase) as
	/// the crawl service runs it for a queued folder: the folder is enumerated from the crawl source
	/// (built with Moq) and the children come back as the job items the crawl job puts into its item
	/// queue. The crawl cache database (SQL Server, not to be had here) is built with Moq.
	/// </summary>
	public class FolderProcessorTests
	{
		readonly Mock<IIndexableCrawlSource> _source = new Mock<IIndexableCrawlSource>();
		readonly Mock<ICrawlJobService> _cache = new Mock<ICrawlJobService>();
		readonly Dictionary<string, ExistingItem> _existing = new Dictionary<string, ExistingItem>();

		public FolderProcessorTests()
		{
			Logging.Configure();
			_cache.Setup(c => c.UpdateEnumeratedItems(7, 3, 40, It.IsAny<IEnumerable<string>>())).Returns(_existing);
		}

		FullEnumerationFolderProcessor Processor(CrawlJobType type) => new FullEnumerationFolderProcessor(new CrawlJobData(
			new Mock<IDalServiceFactory>().Object, _source.Object, new Mock<IDestination>().Object, _cache.Object, null,
			new JobData { JobHistoryId = 40 }, new ContentItem { Id = 7, MaxPageSize = 2 }, new DestinationItem { Id = 3 },
			new DatabaseConnectionItem(), new ConnectionItem(), type, new Dictionary<string, List<CrawlItem>>(), false));

		void Page(string folderId, bool more, params CrawlItem[] items)
		{
			var page = new CrawlItemCollection { moreExist = more, NextSyncToken = new SyncToken(more ? folderId + "-page2" : "") };
			foreach (var item in items)
				page.Add(item);
			_source.Setup(s => s.Crawl(folderId, "", It.IsAny<SyncToken>(), false, It.IsAny<CrawlType>(), It.IsAny<CancellationToken>())).Returns(page);
		}

		static CrawlItem Folder(string id) => new CrawlItem { id = id, subid = "", folderid = id, foldersubid = "", isFolder = true };

		static CrawlItem Doc(string id, string folder, string change = "v1") =>
			new CrawlItem { id = id, subid = "", folderid = folder, foldersubid = "", extension = "txt", ChangeIndicator = change };

		static string[] Ids(IEnumerable<CrawlJobItem> items) => items.Select(i => CrawlItemState.Deserialize(i.Data).Id).ToArray();

		[Fact]
		public void TheRootPagesThroughTheSourceAndItsChildFolderIsCrawledInTurn()
		{
			Page("", true, Folder("docs"), Doc("a.txt", ""), Doc("a.txt", ""));
			var root = new CrawlJobItem { JobHistoryId = 40, IsFolder = true };
			var processor = Processor(CrawlJobType.Full);

			var children = processor.Process(root);

			Assert.Equal(new[] { "docs", "a.txt" }, Ids(children));
			var folder = children.Single(c => c.IsFolder);
			Assert.Equal(CrawlItemState.Deserialize(root.Data).UniqueHash, CrawlItemState.Deserialize(folder.Data).FolderParent);
			Assert.True(root.HasMorePages);
			Assert.All(children, c => Assert.Equal(40, c.JobHistoryId));

			// The root comes back with the state of its next page, which goes on from the source's token.
			Assert.Equal("-page2", ((FolderState)CrawlItemState.Deserialize(root.Data)).NextEnumerationSyncToken.ToString());
			Page("", false, Doc("b.txt", ""));
			Assert.Equal(new[] { "b.txt" }, Ids(processor.Process(root)));
			_source.Verify(s => s.Crawl("", "", new SyncToken("-page2"), false, CrawlType.Paging, It.IsAny<CancellationToken>()));
			Assert.False(root.HasMorePages);

			Page("docs", false, Doc("c.txt", "docs"));
			Assert.Equal(new[] { "c.txt" }, Ids(processor.Process(folder)));
			Assert.False(folder.HasMorePages);
		}

		/// <summary>
		/// An incremental enumeration queues every folder and the documents the cache does not hold or
		/// whose change indicator differs from the stored one; unchanged documents are left out.
		/// </summary>
		[Fact]
		public void AnIncrementalEnumerationLeavesOutDocumentsTheCacheHoldsUnchanged()
		{
			var unchanged = Doc("same.txt", "");
			var changed = Doc("edited.txt", "", "v2");
			Page("", false, Folder("docs"), unchanged, changed, Doc("new.txt", ""));
			int V1 = (int)System.IO.Hashing.XxHash32.HashToUInt32(Encoding.UTF8.GetBytes("v1"));
			foreach (var item in new[] { unchanged, changed, Folder("docs") })
				_existing[CommonFunctions.CalculateUniqueHash(item.id, item.subid, item.folderid, item.foldersubid, item.isFolder)] = new ExistingItem { ChangeIndicatorHash = V1 };

			var children = Processor(CrawlJobType.Incremental).Process(new CrawlJobItem { JobHistoryId = 40, IsFolder = true });

			Assert.Equal(new[] { "docs", "new.txt", "edited.txt" }, Ids(children));
			Assert.True(CrawlItemState.Deserialize(children[0].Data).Existing);
		}
	}
}
