/*
 * One summary line of a crawl log: message text, its type, how often it occurred, its hash and a
 * folder flag.
 */
namespace DorbeRex.Search.DataAccess
{
    public class CrawlLogSummaryItem
    {
        public string Message { get; set; }
        public CrawlLogSummaryMessageType MessageType { get; set; }
        public int Count { get; set; }
        public int MessageHash { get; set; }
        public bool IsFolderRelated { get; set; }
    }
}
