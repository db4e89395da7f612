using DorbeRex.Search.DataAccess;
using RallaRen.CrawlService;
using RallaRen.Search.JobFramework.CrawlJobs;
using RallaRen.Search.Jobs;
using Xunit;

namespace CrawlService.Tests
{
	/// <summary>
	/// The processor the crawl service picks for a folder item of a crawl job: a full crawl
	/// enumerates every folder in full; an incremental one reads the changes of a folder it crawled
	/// before, unless that folder failed part way or is new.
	/// </summary>
	public class ItemProcessorFactoryTests
	{
		static ItemProcessorFactoryTests()
		{
			Logging.Configure();
		}

		static IItemProcessor Pick(CrawlJobType type, CrawlJobItem item, bool pushMode = false)
		{
			var jobData = new CrawlJobData(null, null, null, null, null, new JobData { JobHistoryId = 7 },
				new ContentItem { Id = 3, PushIncrementalCrawlMode = pushMode }, new DestinationItem { Id = 2 }, null, null, type, null, false);
			return new DestinationSyncItemProcessorFactory().GetProcessor(jobData, item, null);
		}

		[Fact]
		public void AFolderIsEnumeratedInFullUnlessAnIncrementalCrawlHasABaseline()
		{
			var existing = new CrawlJobItem { IsFolder = true, Existing = true, Data = "" };
			Assert.IsType<FullEnumerationFolderProcessor>(Pick(CrawlJobType.Full, existing));
			Assert.IsType<IncrementalCrawlFolderProcessor>(Pick(CrawlJobType.Incremental, existing));
			Assert.IsType<PushIncrementalCrawlProcessor>(Pick(CrawlJobType.Incremental, existing, pushMode: true));

			var failed = new CrawlJobItem { IsFolder = true, Existing = true, FailedPage = default(DorbeRex.Search.Service.Interfaces.V4.SyncToken) };
			Assert.IsType<FullEnumerationFolderProcessor>(Pick(CrawlJobType.Incremental, failed));
		}
	}
}
