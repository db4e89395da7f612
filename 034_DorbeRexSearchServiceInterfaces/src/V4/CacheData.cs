/*
 * Extends a crawl return item with a data string and a crawl id.
 */
namespace DorbeRex.Search.Service.Interfaces.V4
{
    public class CacheData : CrawlReturnItem
    {
        public string Data { get; set; }
        public int CrawlId { get; set; }
    }
}
