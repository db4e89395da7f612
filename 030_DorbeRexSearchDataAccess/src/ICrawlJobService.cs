using System.Collections.Generic;

namespace DorbeRex.Search.DataAccess
{
    /// <summary>
    /// crawl queue handling (full or incremental)
    /// </summary>
    public interface ICrawlJobService
    {
        /// <summary>
        /// Clears the queue for the last jobhistoryid, should be called when a crawl job end
        /// </summary>
        void ClearQueue(int jobHistoryId);

        /// <summary>
        /// Add the root item, should be called when a job starts
        /// </summary>
        /// <param name="jobHistoryId">Id of the job</param>
        /// <param name="destinationId"></param>
        /// <param name="contentId"></param>
        /// <param name="isIncremental">Whether it is a crawl or full recrawl</param>
        void AddRootItem(int jobHistoryId, int destinationId, int contentId, bool isIncremental);

        /// <summary>
        /// Remove all processed items in the queue, should be called at the end of each crawljob
        /// </summary>
        int RemoveProcessedItems();

        /// <summary>
        /// Gets the item related info for given hashes of unprocessed items
        /// </summary>
        /// <param name="contentId">The content source to fetch items</param>
        /// <param name="uniqueHashes">The hashes of the unprocessed items</param>
        /// <returns>Dictionary with uniqueHash as key and ExistingItem object as value</returns>
        Dictionary<string, ExistingItem> GetExistingItems(int contentId, int dest_id, System.Collections.Generic.List<string> uniqueHashes);

        /// <summary>
        /// Processes the folders found in the enumeration. Updates the LastEnumeration attribute of the found items to enumerationId.
        /// </summary>
        /// <param name="contentId"></param>
        /// <param name="enumerationId"></param>
        /// <param name="uniqueHashes"></param>
        /// <returns></returns>
        Dictionary<string, ExistingItem> UpdateEnumeratedItems(int contentId, int destinationId, int enumerationId, IEnumerable<string> uniqueHashes);

        /// <summary>
        /// Gets items that match the given path hashes in construction history
        /// </summary>
        /// <param name="contentId"></param>
        /// <param name="folderhashes"></param>
        /// <returns></returns>
        List<CrawledItem> GetItemsByFolders(int destinationId, int contentId, List<string> folderhashes);

        /// <summary>
        /// Get all folders by parent folder
        /// </summary>
        /// <param name="contentId">Content source id</param>
        /// <param name="uniqueHash">Unique folder hash</param>
        /// <param name="jobHistoryId">Job History id</param>
        /// <returns>List of all folders related to a parent folder</returns>
        List<CrawledItem> GetFoldersByParent(int destinationId, int contentId, string uniqueHash, int jobHistoryId);

        /// <summary>
        /// Returns folders grouped by parent, keyed by string.
        /// </summary>
        Dictionary<string, List<CrawledItem>> GetAllFoldersByParent(int destinationId, int contentId, int jobHistoryId);

        /// <summary>
        /// sets the given folder to deleted
        /// </summary>
        /// <param name="contentId"></param>
        /// <param name="uniqueHash"></param>
        void SetFolderAsDeleted(int destinationId, int contnetId, string uniqueHash);

        /// <summary>
        /// Remove deleted folder items, should be called at the end of each crawljob
        /// </summary>
        void RemoveDeletedFolders(int destinationId, int contentId);

        /// <summary>
        /// Returns folders that are not touched by an enumeration or a crawl.
        /// </summary>
        /// <returns></returns>
        List<CrawledItem> GetFoldersNotTouchedByCrawl(int targetId, int contentId, int jobHistoryId, int maxCount, bool isIncremental, string uniqueHashForPaging);

        /// <summary>
        /// Returns items that are not touched by an enumeration or a crawl.
        /// </summary>
        /// <param name="maxCount">Max amount of items to get</param>
        /// <returns></returns>
        List<CrawledItem> GetItemsNotTouchedByCrawl(int targetId, int contentId, int jobHistoryId, int maxCount, bool isIncremental, string uniqueHashForPaging);
        
        /// <summary>
        /// Marks all the found folders that has an ascendant with LastCrawlJobHistoryId different than the passed crawl job id.
        /// </summary>
        /// <param name="contentId">Content source id whose folders need to get checked</param>
        /// <param name="jobHistoryId">Crawl job's id during which the lookup is done</param>
        /// <param name="maxCount">Amount of folders to mark as failed ascendant at once</param>
        /// <returns></returns>
        void MarkFoldersWithFailedAscendants(int targetId, int contentId, int jobHistoryId, int maxCount);

        /// <summary>
        /// Deletes a batch of crawl item folders.
        /// </summary>
        /// <param name="maxCount"></param>
        /// <returns></returns>
        void DeleteFoldersNotEnumeratedByCrawl(int targetId, int contentId, int jobHistoryId, int maxCount);

        /// <summary>
        /// Returns items that are an enumeration set different than the last one.
        /// </summary>
        /// <param name="maxCount"></param>
        /// <returns></returns>
        List<CrawledItem> GetItemsNotEnumeratedByCrawl(int targetId, int contentId, int jobHistoryId, int maxCount, string uniqueHashForPaging);


        /// <summary>
        /// Updates all the rows with the given content id by setting its LastFullCrawlJobHistoryId to the given jobHistoryId.
        /// </summary>
        /// <param name="contentId"></param>
        /// <param name="jobHistoryId"></param>
        void UpdateLastFullCrawlJobHistoryIds(int targetId, int contentId, int jobHistoryId);

        /// <summary>
        /// Gets folders with unique hashes identical to their parent hashes.
        /// </summary>
        /// <param name="contentId">Content Id.</param>
        /// <returns>Folders to re-process.</returns>
        List<CrawledItem> GetFoldersToReprocess(int targetId, int contentId);

        /// <summary>
        /// Resets the batch flag in the queue table for the given job id, this should be called when a job start
        /// </summary>
        void ResetBatch(int jobHistoryId);

        // Gets the next batch of items in the queue for a certain job to process
        System.Collections.Generic.IEnumerable<CrawlJobItem> GetBatch(int jobHistoryId, int maxBatchSize, bool includeFolders);

        // Gets the amount of items for the given job
        (int folderCount, int nonFolderCount) GetQueueItemCountByStatus(int jobHistoryId, CrawlItemStatus status);

        // Updates the status of a queue item and adds the generated child nodes of it to the queue
        void UpdateQueueItemAndAddChildren(int jobHistoryId, int destinationId, int contentId, bool isIncremental, CrawlJobItem jobItem, IEnumerable<CrawlJobItem> childjobItems);
    }
}
