/*
 * Header of one crawl log: content name, status, type, start date and error message, all held as
 * strings, plus crawl statistics.
 */
using DorbeRex.Search.DataAccess;

namespace RallaRen.Search.WebApp.Models
{
    public class CrawlLogHeaderModel
    {
        public string ContentName { get; set; }
        public string CrawlStatus { get; set; }
        public string CrawlType { get; set; }
        public string CrawlStartDate { get; set; }
        public string CrawlErrorMessage { get; set; }

        public CrawlStatistics CrawlStatistics { get; set; }
    }
}
