/*
 * Chooses the item processor for one destination-sync job item. If the item carries data, it is
 * deserialized into a CrawlItemState, and an ExistingFoldersState control item always gets an
 * ExistingFoldersProcessor. Other folders are routed by the job's sync mode: Full always crawls
 * fully, and Incremental falls back to a full crawl for failed pages or new non-root folders,
 * otherwise using push or plain incremental processing. Every non-folder item gets a
 * CrawlItemProcessor.
 */
using RallaRen.Search.JobFramework.DistributedJobs.DestinationSync;
using DorbeRex.Search.DataAccess;
using DorbeRex.Search.DataAccess.DbImpl;
using DorbeRex.Search.Logging;
using System;

namespace RallaRen.Search.JobFramework.DistributedJobs {
    public class DestinationSyncItemProcessorFactory : IItemProcessorFactory
    {
        private ILogger _logger = LogManager.GetLogger(typeof(DestinationSyncItemProcessorFactory));

        public IItemProcessor GetProcessor(DistributedJobData jobData, DistributedJobItem jobItem, IDistributedJobService distributedJobService)
        {
            _logger.Debug("GetProcessor method called.");
            // A direct cast, so any other DistributedJobData subtype throws InvalidCastException
            // here.
            DestinationSyncDistributedJobData destinationSyncDistributedJobData = (DestinationSyncDistributedJobData)jobData;

            CrawlItemState crawlItemState = null;
            // Empty or null Data leaves crawlItemState null, which skips the control-item check
            // and the failed-page copy below.
            if (!string.IsNullOrEmpty(jobItem.Data))
                crawlItemState = CrawlItemState.Deserialize(jobItem.Data);

            // If it's a control item (ExistingFoldersState), process it
            // Note that there are additional cases - a normal item which is also a control item (CrawlState = DeleteSources), or an administrative item (Data = AddNewChangeLogFolders)
            // However, these cases are processed in the FolderProcessorBase, they don't need a special IItemProcessor
            if (crawlItemState != null && crawlItemState is ExistingFoldersState)
                return new ExistingFoldersProcessor(destinationSyncDistributedJobData);


            if (jobItem.IsFolder)
            {
                switch (destinationSyncDistributedJobData.SyncMode)
                {
                    case Mode.Full:                      
                        return new FullCrawlFolderProcessor(destinationSyncDistributedJobData);
                    case Mode.Incremental:
                        // A failed page saved in the serialized state is copied onto the job item
                        // so the check below sees it.
                        if (crawlItemState != null && crawlItemState.FailedPage.HasValue)
                        {
                            jobItem.FailedPage = crawlItemState.FailedPage;
                        }

                        // && binds tighter than ||, so this reads FailedPage.HasValue ||
                        // (!Existing && !IsRootItem). For example, Existing = false, IsRootItem =
                        // false and no failed page gives a full crawl, while a non-existing root
                        // folder with no failed page continues to the push or incremental checks.
                        if (jobItem.FailedPage.HasValue || !jobItem.Existing && !jobItem.IsRootItem)
                            return new FullCrawlFolderProcessor(destinationSyncDistributedJobData);
                        if (destinationSyncDistributedJobData.ContentSourceItem.PushIncrementalCrawlMode)
                            return new PushIncrementalCrawlProcessor(destinationSyncDistributedJobData);

                        return new IncrementalCrawlFolderProcessor(destinationSyncDistributedJobData);
                    default:
                        // Any SyncMode value other than Full or Incremental ends here; the
                        // parameter name given is "jobData".
                        throw new ArgumentException(string.Format("Unsupported sync mode '{0}'", destinationSyncDistributedJobData.SyncMode), "jobData");
                        
                }
            }
            
            return new CrawlItemProcessor(destinationSyncDistributedJobData);

        }
    }
}
