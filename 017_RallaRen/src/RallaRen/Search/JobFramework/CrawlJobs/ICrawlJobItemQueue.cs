using System.Collections.Generic;

using DorbeRex.Search.DataAccess;

namespace RallaRen.Search.JobFramework.CrawlJobs
{
    /// <summary>
    /// Queue to be crawler full and incremental crawls.
    /// </summary>
    public interface ICrawlJobItemQueue
    {
        /// <summary>
        /// Initialize the queue.
        /// </summary>
        void Init(int jobHistoryId);

        /// <summary>
        /// Adds a node to be crawled.
        /// Not to be used for adding composite children nodes.
        /// </summary>
        /// <param name="contentId">The content item ID of the node.</param>
        /// <param name="isIncremental">Whether incremental crawl.</param>
        void AddRootItem(int jobHistoryId, int destinationId, int contentId, bool isIncremental);

        /// <summary>
        /// Gets a batch of crawl job items .
        /// </summary>
        /// <param name="maxBatchSize">Max size of the batch to be fetched.</param>
        /// <param name="noMoreItems">Set to true if no more batches are there for crawling.</param>
        /// <returns>
        /// Empty enumeration if no more batches are available.
        /// </returns>
        IEnumerable<CrawlJobItem> GetBatch(int maxBatchSize, out bool noMoreItems);

        /// <summary>
        /// Items that got processed.
        /// </summary>
        /// <param name="crawlItem">The item that was processed for the root node being crawled.</param>
        /// <param name="childCrawlItems">All the children items of the root node being crawled.</param>
        void UpdateItem(int jobHistoryId, int destinationId, int contentId, bool isIncremental, CrawlJobItem crawlItem, IEnumerable<CrawlJobItem> childCrawlItems);

        /// <summary>
        /// Reset Batches to re-fetch on next call.
        /// </summary>
        void ResetBatch();

        /// <summary>
        /// Clears the queue.
        /// </summary>
        void Clear();
    }
}
