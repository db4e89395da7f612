/*
 * An error entry for a crawl report: source, message, type, item type and the number of items it
 * covers.
 */
using System;

namespace DorbeRex.Search.DataAccess
{
    public class ReportErrorDetailsItem : ItemBase
    {
        public int CrawlId { get; set;}

        public string Source { get; set;}

        public string Message { get; set;}

        public string Type { get; set;}

        public string ItemType { get; set;}

        public int ItemCount { get; set;}
    }
}
