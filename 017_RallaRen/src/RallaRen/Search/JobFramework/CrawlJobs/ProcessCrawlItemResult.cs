/*
 * Holds the processed crawl job item and the child items it produced, as deserialized from the
 * crawl service's JSON reply.
 */
using System.Collections.Generic;
using DorbeRex.Search.DataAccess;

namespace RallaRen.Search.JobFramework.CrawlJobs
{
    /// <summary>
    /// For RestCrawlServiceClient and crawl service
    /// </summary>
    public class ProcessCrawlItemResult
    {

        public CrawlJobItem CrawlJobItem { get; set; }

        public List<CrawlJobItem> ChildCrawlJobItems { get; set; }

    }
}
