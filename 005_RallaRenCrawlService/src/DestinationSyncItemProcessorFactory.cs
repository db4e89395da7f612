using System;
using System.Collections.Generic;
using RallaRen.Search.JobFramework.CrawlJobs;
using DorbeRex.Search.DataAccess;
using DorbeRex.Search.DataAccess.DbImpl;
using DistributedJobs = RallaRen.Search.JobFramework.DistributedJobs;

namespace RallaRen.CrawlService
{
    /// <summary>
    /// Picks the processor for one item of a crawl job sent to the crawl service: a folder is
    /// enumerated by the crawl job folder processors, chosen as the distributed destination sync
    /// does (DistributedJobs.DestinationSyncItemProcessorFactory); any other item is processed by
    /// the distributed jobs' CrawlItemProcessor.
    /// </summary>
    public class DestinationSyncItemProcessorFactory : IItemProcessorFactory
    {
        public IItemProcessor GetProcessor(CrawlJobData jobData, CrawlJobItem jobItem, ICrawlJobService crawlJobService)
        {
            if (!jobItem.IsFolder)
                return new ItemProcessor(jobData);

            if (!jobData.IsIncremental)
                return new FullEnumerationFolderProcessor(jobData);

            CrawlItemState crawlItemState = null;
            if (!string.IsNullOrEmpty(jobItem.Data))
                crawlItemState = CrawlItemState.Deserialize(jobItem.Data);
            if (crawlItemState != null && crawlItemState.FailedPage.HasValue)
                jobItem.FailedPage = crawlItemState.FailedPage;

            // A folder that failed part way, or a new folder other than the root, has no baseline
            // for changes and is enumerated in full.
            if (jobItem.FailedPage.HasValue || !jobItem.Existing && !jobItem.IsRootItem)
                return new FullEnumerationFolderProcessor(jobData);
            if (jobData.ContentSourceItem.PushIncrementalCrawlMode)
                return new PushIncrementalCrawlProcessor(jobData);
            return new IncrementalCrawlFolderProcessor(jobData);
        }

        /// <summary>
        /// Runs the distributed jobs' CrawlItemProcessor on a crawl job item: the item's state,
        /// target id and outcome are handed over and back.
        /// </summary>
        private class ItemProcessor : IItemProcessor
        {
            private readonly DistributedJobs.CrawlItemProcessor _processor;

            public ItemProcessor(CrawlJobData jobData)
            {
                var distributedJobData = new DistributedJobs.DestinationSyncDistributedJobData(jobData.SharedData,
                    new DistributedJobs.DestinationSyncItemProcessorFactory(), jobData.DalFactory, jobData.CrawlSource, jobData.Destination)
                {
                    SyncMode = jobData.IsIncremental ? DistributedJobs.Mode.Incremental : DistributedJobs.Mode.Full,
                    PermanentChangeLogItems = jobData.PermanentChangeLogItems
                };
                _processor = new DistributedJobs.CrawlItemProcessor(distributedJobData);
            }

            public List<CrawlJobItem> FailureIndependentItems => null;

            public List<CrawlJobItem> Process(CrawlJobItem jobItem)
            {
                var distributedJobItem = new DistributedJobItem
                {
                    ItemId = jobItem.ItemId,
                    IsFolder = jobItem.IsFolder,
                    Data = jobItem.Data,
                    TargetId = jobItem.TargetId,
                    IsCleanupRequest = jobItem.IsCleanupRequest,
                };
                try
                {
                    _processor.Process(distributedJobItem);
                }
                finally
                {
                    jobItem.Data = distributedJobItem.Data;
                    jobItem.IsFailed = distributedJobItem.IsFailed;
                    jobItem.StatusMessage = distributedJobItem.StatusMessage;
                }
                return new List<CrawlJobItem>();
            }
        }
    }
}
