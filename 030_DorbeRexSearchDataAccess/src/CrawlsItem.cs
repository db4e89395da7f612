/*
 * Holds one crawl's number, title, content id and the time it last ran.
 */
using System;
namespace DorbeRex.Search.DataAccess
{
    public class CrawlsItem : ItemBase
    {
        public double CrawlNumber { get; set; }
        public DateTime LastCrawl { get; set; }
        public string Title { get; set; }
        public int ContentId { get; set; }
    }
}
