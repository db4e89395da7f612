/*
 * Extends the crawl state with fields for a single crawled item: target, extension, group
 * thumbprint, retry count, and the change, member and group hashes.
 */
namespace DorbeRex.Search.DataAccess.DbImpl
{
    public class ItemState : CrawlItemState
    {
        public string TargetId { get; set; }
        public string Extension { get; set; }
        public string ExpandedGroupsThumbprint { get; set; }

        //export timeout or api failure
        public int RetryCount { get; set; }
        public int ChangeIndicatorHash { get;set; }
        public int MembersHash { get; set; }
        public int GroupHash { get; set; }
    }
}
