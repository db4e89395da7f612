/*
 * Bundles the arguments of a crawl call: connection, data store, folder sub-id, custom pairs,
 * content source and crawl ids, crawler, and the previous crawl start time.
 */
namespace DorbeRex.Search.Service.Interfaces.V4
{
    public class CrawlRequestDetails
    {
        public ConnectionInfo Connection { get; set; }

        public DataStoreInfo DataStore { get; set; }

        public string FolderSubId { get; set; }

        public CustomPair[] CustomParameters { get; set; }
        public int ContentSourceId { get; set; }
        public int CrawlId { get; set; }
        public string Crawler { get; set; }

        public System.DateTime PreviousCrawlStartTime { get; set; }
    }
}
