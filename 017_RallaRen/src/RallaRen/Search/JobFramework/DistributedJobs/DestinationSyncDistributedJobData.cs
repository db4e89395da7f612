/*
 * Holds the per-run state that a destination sync job shares with its item processors. The
 * constructor takes the parent content source id from the start options. It loads that content
 * source and then its destination, cache database connection and connection records. It then binds
 * a distributed job service to the cache database's connection string. The sync job sets SyncMode,
 * and for incremental runs PermanentChangeLogItems, after construction.
 */
using System.Collections.Generic;

using RallaRen.Search.Common;
using RallaRen.Search.Jobs;

using DorbeRex.Search.Common;
using DorbeRex.Search.Common.Crawl;
using DorbeRex.Search.DataAccess;
using DorbeRex.Search.Service.Interfaces;
using DorbeRex.Toolkit.Common.Crawl;

namespace RallaRen.Search.JobFramework.DistributedJobs
{
	public class DestinationSyncDistributedJobData : DistributedJobData
	{
		/// <summary>
		/// StartOptions.ParentItemId must have a value, or reading .Value throws; the same id feeds
		/// both the base constructor and ContentId.
		/// </summary>
		public DestinationSyncDistributedJobData(JobData jobData, DestinationSyncItemProcessorFactory itemProcessorFactory, IDalServiceFactory dalFactory, IIndexableCrawlSource crawlSource, IDestination destination)
			: base(jobData, itemProcessorFactory, jobData.StartOptions.ParentItemId.Value, destination.destID)
		{
			DalFactory = dalFactory;
			CrawlSource = crawlSource;
			Destination = destination;

			ContentId = jobData.StartOptions.ParentItemId.Value;
			ContentSourceItem = dalFactory.GetContentService().Get(ContentId);

			DestinationItem = dalFactory.GetDestinationService().Get(ContentSourceItem.DestinationId);
			CacheDbConnectionItem = dalFactory.GetDatabaseConnectionService().Get(ContentSourceItem.CacheDatabaseConnectionId);
			ConnectionItem = dalFactory.GetConnectionService().Get(ContentSourceItem.ConnectionId);

			DistributedJobService = dalFactory.GetDistributedJobService(CacheDbConnectionItem.ConnectionString);
		}

		/// <summary>
		/// Lock object exposed to every holder of this job data for synchronizing work on folders
		/// by parent.
		/// </summary>
		public object FolderByParentSync = new object();

		public IDalServiceFactory DalFactory { get; }
		public IIndexableCrawlSource CrawlSource { get; }
		public IDestination Destination { get; }
		public Mode SyncMode { get; set; }
		public ConnectionItem ConnectionItem { get; }
		public ContentItem ContentSourceItem { get; }
		public DestinationItem DestinationItem { get; }

		/// <summary>
		/// Filled only for incremental runs, keyed "folderid|foldersubid"; it stays null in full
		/// mode.
		/// </summary>
		public Dictionary<string, List<CrawlItem>> PermanentChangeLogItems { get; set; }
	}
}
