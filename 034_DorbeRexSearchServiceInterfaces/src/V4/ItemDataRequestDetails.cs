/*
 * Extends crawl request details with one item's id, sub-id, incremental flag and fetch type.
 */
namespace DorbeRex.Search.Service.Interfaces.V4
{
    public class ItemDataRequestDetails : CrawlRequestDetails
    {
        public string Id { get; set; }

        public string Subid { get; set; }

        public bool IsIncremental { get; set; }

        public FetchTypeFlags FetchType { get; set; }
    }
}
