/*
 * Holds what is stored about an already crawled item, keyed by RemoteId. This covers the failed
 * page, last full crawl ids, last update, change hash and both sync tokens as strings.
 */
using DorbeRex.Search.Service.Interfaces.V4;

namespace DorbeRex.Search.DataAccess
{
    public class ExistingItem
    {
        public string RemoteId { get; set; }
        public SyncToken? FailedPage { get; set; }

        public int? LastFullCrawlId { get; set; }
        public System.DateTime LastUpdate { get; set; }
        public int? ChangeIndicatorHash { get; set; }
        public int? LastFullCrawlJobHistoryId { get; set; }
        public string NextEnumerationSyncToken { get; set; }
        public string NextAdditionalChangesSyncToken { get; set; }
    }
}
