using RallaRen.Search.Jobs;
using DorbeRex.Search.DataAccess;

namespace RallaRen.Search.JobFramework.CrawlJobs
{
    /// <summary>
    /// For RestCrawlServiceClient and crawl service: one crawl job item with what the crawl service
    /// needs to build the job's context (content, destination, cache database, job history).
    /// </summary>
    public class ItemProcessingParameters
    {
        /// <summary>
        /// The item to process.
        /// </summary>
        public CrawlJobItem CrawlJobItem { get; set; }

        /// <summary>
        /// The shared job data of the running job (name, id, start options).
        /// </summary>
        public JobData JobData { get; set; }

        public CrawlJobType CrawlJobType { get; set; }

        public int JobHistoryId { get; set; }

        public int ContentId { get; set; }

        public int DestinationId { get; set; }

        public int CacheDatabaseConnectionId { get; set; }
    }
}
