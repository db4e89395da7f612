/*
 * Carries the crawl state of one item, keyed by job history and item ids. It holds serialized
 * state in Data, failure details, paging flags, sync tokens, last update and status. IsRootItem
 * works out from Data whether the entry is the root of the content rather than an item or folder
 * inside it.
 */
using DorbeRex.Search.DataAccess.DbImpl;
using DorbeRex.Search.Service.Interfaces.V4;
using System;

namespace DorbeRex.Search.DataAccess
{
    public class CrawlJobItem
    {
        public int JobHistoryId { get; set; }
        public int ItemId { get; set; }
        public bool IsFolder { get; set; }

        public string Data { get; set; }

        public bool IsFailed { get; set; }

        public string StatusMessage { get; set; }

        public bool HasMorePages { get; set; }

        public bool IsCleanupRequest { get; set; }

        public string UniqueHash { get; set; }

        public string TargetId { get; set; }

        public SyncToken? FailedPage { get; set; }

        public DateTime LastUpdate { get; set; }

        public int? LastFullCrawlJobHistoryId { get; set; }

        public virtual bool IsRootItem
        {
            get
            {
                if (string.IsNullOrEmpty(Data))
                {
                    return true;
                }
                else
                {
                    // Data is deserialized again on every read. The entry counts as root when
                    // there is no Data at all, or when the state has neither an Id nor a FolderId.
                    var crawlItemState = CrawlItemState.Deserialize(Data);
                    return string.IsNullOrEmpty(crawlItemState.Id) && string.IsNullOrEmpty(crawlItemState.FolderId);                    
                }
            }
        }

        public bool Existing { get; set; }
        public SyncToken NextEnumerationSyncToken { get; set; }
        public SyncToken NextAdditionalChangesSyncToken { get; set; }

        public CrawlItemStatus Status { get; set; }
    }
}
