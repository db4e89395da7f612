/*
 * Tracks a database-backed queue of crawl job items for one job history and keeps in-memory counts
 * of new items, items handed out in batches and new non-folder items, so it can tell when the
 * queue is drained without querying again. Init must run first: it stores the job history id and
 * calls ResetBatch, which returns batched rows to the store and reloads the counts. GetBatch hands
 * out work, and UpdateItem writes back each processed item with its children and adjusts the
 * counts. Every change pushes batched plus new items to the queue-length performance counter for
 * the content id.
 */
using System.Collections.Generic;
using System.Linq;
using DorbeRex.Search.DataAccess;

namespace RallaRen.Search.JobFramework.CrawlJobs
{
    public class DatabaseCrawlJobItemQueue : ICrawlJobItemQueue
    {
        private int _maxNonFolderItemCount;
        private ICrawlJobService _crawlJobService;
        private IJobHistoryService _jobHistoryService;
        private int _jobHistoryId;
        private int _numberOfNewItems;
        private int _numberOfBatchedItems;
        private int _numberOfNonFolderItems;
        /// <summary>
        /// Set once the cleanup request item has been queued by UpdateItem or seen in a batch;
        /// after that, an empty queue means the job is finished.
        /// </summary>
        private bool _isCleanupItemIsBatched;
        private global::Search.Performance.IPerformanceCounterWrapper _performanceCounterWrapper;
        private int _contentId;

        
        public DatabaseCrawlJobItemQueue(
            IDalServiceFactory dalServiceFactory, 
            string cacheConnectionString,
            global::Search.Performance.IPerformanceCounterWrapper performanceCounterWrapper,
            int contentId,
            int maxNonFolderItemCount)
        {
            _crawlJobService = dalServiceFactory.GetCrawlJobService(cacheConnectionString);
            _jobHistoryService = dalServiceFactory.GetJobHistoryService();
            this._performanceCounterWrapper = performanceCounterWrapper;
            _contentId = contentId;
            _maxNonFolderItemCount = maxNonFolderItemCount;
        }

        public void Init(int jobHistoryId)
        {
            _jobHistoryId = jobHistoryId;
            ResetBatch();
        }

        public void AddRootItem(int jobHistoryId, int destinationId, int contentId, bool isIncremental)
        {
            _crawlJobService.AddRootItem(jobHistoryId, destinationId, contentId, isIncremental);

            _numberOfNewItems++;
            UpdateQueueCountPerformanceCounter();
        }

        public IEnumerable<CrawlJobItem> GetBatch(
            int maxBatchSize,
            out bool noMoreItems)
        {

            // The job counts as finished only when nothing is new, nothing handed out still awaits
            // its UpdateItem call, and the cleanup item has been queued.
            if (_numberOfNewItems == 0 && _numberOfBatchedItems == 0 && _isCleanupItemIsBatched)
            {
                noMoreItems = true;
                return new List<CrawlJobItem>();
            }

            noMoreItems = false;

            // Some items may still be batched while none are new; nothing is returned yet and
            // noMoreItems stays false, because their UpdateItem calls may still add children.
            if (_numberOfNewItems == 0)
                return Enumerable.Empty<CrawlJobItem>();

            // Folders are fetched only while new non-folder items stay under the limit. With a
            // limit of 1000 and 1000 queued, only non-folder items come back, so those drain
            // before more folders expand the queue. Counts move per batch: 5 new with a batch of 2
            // leaves 3 new and 2 batched.
            var batch =
                _crawlJobService.GetBatch(
                _jobHistoryId, 
                maxBatchSize, 
                includeFolders: (_numberOfNonFolderItems < _maxNonFolderItemCount)                
                );

            int batchCount = batch.Count();
            _numberOfBatchedItems += batchCount;
            _numberOfNewItems -= batchCount;
            _numberOfNonFolderItems -= batch.Where(item => item.IsFolder == false).Count();

            if (batch.Any(item => item.IsCleanupRequest))
                _isCleanupItemIsBatched = true;

            return batch;
        }

        public void ResetBatch()
        {
            _crawlJobService.ResetBatch(_jobHistoryId);

            (int folderCount, int nonFolderCount) = _crawlJobService.GetQueueItemCountByStatus(_jobHistoryId, CrawlItemStatus.New);
            _numberOfNewItems = folderCount + nonFolderCount;
            _numberOfNonFolderItems = nonFolderCount;
            _numberOfBatchedItems = 0;

            UpdateQueueCountPerformanceCounter();
        }

        public void UpdateItem(
            int jobHistoryId, 
            int destinationId,
            int contentId,
            bool isIncremental,
            CrawlJobItem jobItem, 
            IEnumerable<CrawlJobItem> childJobItems)
        {
            // The cleanup step starts only when this is the last outstanding batched item, it has
            // no further pages, nothing new is queued and it added no children. In that case its
            // children are replaced by a single cleanup request folder item with the same target.
            if (jobItem.HasMorePages == false && _numberOfBatchedItems == 1 && (_numberOfNewItems + childJobItems.Count() == 0) && _isCleanupItemIsBatched == false)
            {
                // Start cleanup step, if there are no new items, no batched items (other than the current one) and no cleanup item batched yet
                _jobHistoryService.SetCleanupStartTime(_jobHistoryId, System.DateTime.UtcNow);

                childJobItems = new List<CrawlJobItem>()
                {
                    new CrawlJobItem()
                    {
                        JobHistoryId = _jobHistoryId,
                        IsCleanupRequest = true,
                        IsFolder = true,
                        Data = "",
                        UniqueHash = "",
                        TargetId = jobItem.TargetId,
                    }
                };
                _isCleanupItemIsBatched = true;
            }

            _crawlJobService.UpdateQueueItemAndAddChildren(jobHistoryId, destinationId, contentId, isIncremental, jobItem, childJobItems);

            // The item leaves the batched count. If it came back with status New it is counted as
            // new again, and its children join the new and non-folder counts.
            _numberOfBatchedItems--;
            if (jobItem.Status == CrawlItemStatus.New)
                _numberOfNewItems++;

            _numberOfNewItems += childJobItems.Count();
            _numberOfNonFolderItems += childJobItems.Where(item => item.IsFolder == false).Count();

            UpdateQueueCountPerformanceCounter();
        }

        public void Clear()
        {
            _crawlJobService.ClearQueue(_jobHistoryId);
            _numberOfBatchedItems = 0;
            _numberOfNewItems = 0;
            _numberOfNonFolderItems = 0;

            UpdateQueueCountPerformanceCounter();
        }

        private void UpdateQueueCountPerformanceCounter()
        {
            // The reported queue length is outstanding batched items plus new items, for example 2
            // batched and 3 new gives 5.
            var queueCount = _numberOfBatchedItems + _numberOfNewItems;
            _performanceCounterWrapper.Set(global::Search.Performance.ChPerformanceCounterType.CrawlerQueueCount,
                                           queueCount, _contentId);
        }

    }
}
