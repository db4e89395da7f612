namespace DorbeRex.Search.DataAccess
{
    /// <summary>
    /// Crawl log access by target, content and job; filter strings are SQL where clauses and are
    /// not parameterized here.
    /// </summary>
    public interface ICrawlLogService
    {
        /// <summary>
        /// Gets a list of crawl summary items
        /// </summary>
        /// <param name="contentId">The search application id to filter by</param>
        /// <param name="jobHistoryId"></param>
        /// <param name="filter">An SQL where clause filter to apply to the result</param>
        /// <param name="take">Maximum amount of items to return</param>
        /// <param name="total">Total amount of items that matches the filter</param>
        /// <returns>List of crawl log summary items</returns>
        System.Collections.Generic.List<CrawlLogSummaryItem> GetCrawlLogSummaryItems(int targetId, int contentId, int jobHistoryId, string filter, int take, int skip, out int total);

        /// <summary>
        /// Gets a list of crawl log items
        /// </summary>
        /// <param name="contentId">The search application id to filter by</param>
        /// <param name="filter">An SQL where clause filter to apply to the result</param>
        /// <param name="orderBy">A column to order by</param>
        /// <param name="take">Maximum amount of items to return</param>
        /// <param name="skip">Number of items to skip</param>
        /// <param name="total">Total amount of items that matches the filter</param>
        /// <param name="messageHash"></param>
        /// <returns>List of crawl log items</returns>
        System.Collections.Generic.List<CrawlLogItem> GetCrawlLogItems(int targetId, int contentId, int jobHistoryId, string filter, string orderBy, int take, int skip, int? messageHash, out int total);


        /// <summary>
        /// Sets a row in CrawlLogItems with the uniqeu_hash equal to the given hash and source_id equal to the searchapplicationid to not synced.
        /// </summary>
        /// <param name="contentId"></param>
        /// <param name="uniqueHash"></param>
        void SetItemToRecrawl(int targetId, int contentId, string uniqueHash);

        /// <summary>
        /// Sets all crawl log items in a content source which has the givem message hash to be recrawled
        /// </summary>
        /// <param name="contentId"></param>
        /// <param name="messageHash"></param>
        void SetAllItemsToRecrawl(int targetId, int contentId, string messageHash);

        /// <summary>
        /// Gets the crawl statistics for a given content source.
        /// </summary>
        /// <param name="contentId">Content source id.</param>
        /// <returns>Crawl statistics.</returns>
        CrawlStatistics GetCrawlStatistics(int targetId, int contentId, int jobHistoryId);

        /// <summary>
        /// Gets the crawl statistics for a given job history item.
        /// </summary>
        /// <param name="jobHistoryId"></param>
        /// <returns></returns>
        CrawlStatistics GetCrawlStatistics(int jobHistoryId);

        /// <summary>
        /// Removes all crawl log entries older than the given valueCreated.Till
        /// </summary>
        /// <param name="maxAge">Max entry age.</param>
        /// <returns>The amount of entries removed.</returns>
        int RemoveOldEntries(System.TimeSpan maxAge);
    }
}
