using System.Collections.Generic;

using RallaRen.Search.Jobs;
using DorbeRex.Search.Common;
using DorbeRex.Search.Common.Crawl;
using DorbeRex.Search.DataAccess;
using DorbeRex.Toolkit.Common.Crawl;

namespace RallaRen.Search.JobFramework.CrawlJobs
{
    /// <summary>
    /// Shared state of one crawl job run, handed to the item processors: the source, the target,
    /// the crawl job service of the content's cache database and the items of the permanent
    /// change log. Id is the job history id, so the shared job data must have one.
    /// </summary>
    public class CrawlJobData
    {
        public CrawlJobData(IDalServiceFactory dalFactory,
                            IIndexableCrawlSource crawlSource,
                            IDestination destination,
                            ICrawlJobService crawlJobService,
                            IItemProcessorFactory itemProcessorFactory,
                            JobData jobData,
                            ContentItem contentSourceItem,
                            DestinationItem destinationItem,
                            DatabaseConnectionItem cacheDbConnectionItem,
                            ConnectionItem connectionItem,
                            CrawlJobType crawlJobType,
                            Dictionary<string, List<CrawlItem>> permanentChangeLogItems,
                            bool useDeltaForIncremental)
        {
            DalFactory = dalFactory;
            CrawlSource = crawlSource;
            Destination = destination;
            CrawlJobService = crawlJobService;
            ItemProcessorFactory = itemProcessorFactory;
            SharedData = jobData;
            ContentSourceItem = contentSourceItem;
            DestinationItem = destinationItem;
            CacheDbConnectionItem = cacheDbConnectionItem;
            ConnectionItem = connectionItem;
            CrawlJobType = crawlJobType;
            PermanentChangeLogItems = permanentChangeLogItems;
            UseDeltaForIncremental = useDeltaForIncremental;
        }

        public object FolderByParentSync = new object();

        /// <summary>
        /// The job history id of the run; throws if the shared job data has none.
        /// </summary>
        public int Id => SharedData.JobHistoryId.Value;
        public string Name => SharedData.Name;
        public JobData SharedData { get; }
        public IDalServiceFactory DalFactory { get; }
        public IIndexableCrawlSource CrawlSource { get; }
        public IDestination Destination { get; }
        public ICrawlJobService CrawlJobService { get; }
        public IItemProcessorFactory ItemProcessorFactory { get; }
        public ContentItem ContentSourceItem { get; }
        public DestinationItem DestinationItem { get; }
        public DatabaseConnectionItem CacheDbConnectionItem { get; }
        public ConnectionItem ConnectionItem { get; }
        public int ContentId => ContentSourceItem.Id;
        public int DestinationId => DestinationItem.Id;
        public CrawlJobType CrawlJobType { get; }
        public bool IsIncremental => CrawlJobType == CrawlJobType.Incremental;
        public bool UseDeltaForIncremental { get; }

        /// <summary>
        /// Keyed by "folderid|foldersubid". Only filled for incremental runs and otherwise null.
        /// </summary>
        public Dictionary<string, List<CrawlItem>> PermanentChangeLogItems { get; }

        public bool ShouldExecuteGlobalJobFinishedHandler { get; set; }
    }
}
