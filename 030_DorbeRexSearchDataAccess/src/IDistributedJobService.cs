/*
 * Declares the contract for a job queue worked by several services. Items are added to a job,
 * handed out in batches to a service id, given a status, and requeued or removed. Services report
 * heartbeats so that living ones can be listed and items held by stopped ones requeued. Further
 * queries look up crawled items and folders by destination, content and crawl ids.
 */
using System.Collections.Generic;

namespace DorbeRex.Search.DataAccess
{
    /// <summary>
    /// Each member has an explicit integer, so renumbering changes what any stored or compared
    /// integer status means.
    /// </summary>
    public enum DistributedItemStatus
    {
        New = 0,
        Batched = 1,
        Finished = 2,
        Failed = 3,
    }
    /// <summary>
    /// Also numbered explicitly, so member order and integer values must stay fixed.
    /// </summary>
    public enum DistributedJobState
    {
        ItemsAvailable = 0,
        ItemsWillBeAvailable = 1,
        ProcessingItemsOnly = 2,
        ProcessedItemsOnly=3,
        NoItems = 4
    }
    public interface IDistributedJobService
    {
        void AddRootItem(int jobId, int destinationId, int contentId, bool isIncremental);
        /// <summary>
        /// Takes both a heartbeat period and a grace time, the same pair that
        /// RequeueItemsFromStoppedServices takes.
        /// </summary>
        List<LivingService> GetLivingServices(int heartbeatPeriod, int hertbeatGraceTime);
        void UpdateHeartbeat(int serviceId);
        void SetJobItemStatus(int jobId, int itemId, bool isFolder, int depth, DistributedItemStatus status, string data);
        /// <summary>
        /// Folder and non-folder batch sizes are separate arguments, and isFolderUnderProcessing is
        /// passed in by the caller.
        /// </summary>
        List<DistributedJobItem> GetBatch(int jobId, int nonFolderBatchSize, int folderBatchSize, int serviceId, bool isFolderUnderProcessing);
        int RemoveProcessedItems(int jobId, int targetId, int contentId, bool isIncremental);
        DistributedJobState GetJobState(int jobId);
        int RequeueItemsFromStoppedServices(int jobId, int heartbeatPeriod, int heartbeatGraceTime);
        void AddJobItemsInChunks(int jobId, DistributedJobItem item, List<DistributedJobItem> jobItems);
        System.DateTime GetServerTimeUtc();
        void ClearQueue(int jobId);
        void RemoveNewItemsFromQueue(int jobId);
        void RemoveBatchedItemsFromQueue(int jobId, int serviceId);
        int RequeueAllItems(int jobId);
        int RequeueItemsForService(int jobId, int serviceId);
        /// <summary>
        /// Returns both the URL and the service id through out parameters.
        /// </summary>
        void GetLocalQuartzUrlAndServiceId(out string url, out int serviceId);
        void RemoveHeartbeat(int serviceId);
        void AddCleanUpItem(int jobId);
        int GetQueueLength(int jobId);
        Dictionary<string, ExistingItem> GetExistingItems(int contentId, int dest_id, List<string> uniqueHashes);
        List<CrawledItem> GetItemsByFolders(int destinationId, int contentId, List<string> folderhashes);
        List<CrawledItem> GetFoldersByParent(int destinationId, int contentId, string uniqueHash, int crawlId);
        Dictionary<string, List<CrawledItem>> GetAllFoldersByParent(int destinationId, int contentId, int crawlId);
        void SetFolderAsDeleted(int destinationId, int contnetId, string uniqueHash);
        void RemoveDeletedFolders();
        List<CrawledItem> GetFoldersNotTouchedByCrawl(int targetId, int contentId, int crawlId, int maxCount, bool isIncremental);
        List<CrawledItem> GetItemsNotTouchedByCrawl(int targetId, int contentId, int crawlId, int maxCount, bool isIncremental);
        void UpdateLastFullCrawlIds(int targetId, int contentId, int crawlId);
        List<CrawledItem> GetFoldersToReprocess(int targetId, int contentId);
        bool WereThereAnyFailedFoldersDuringCrawl(int targetId, int contentId, int crawlId);
        /// <summary>
        /// The caller supplies both initialization actions as delegates, one for the farm and one
        /// local.
        /// </summary>
        void ManageTargetInitalization(int jobHistoryId, System.Action farmInitAction, System.Action localInitAction);
    }
}
