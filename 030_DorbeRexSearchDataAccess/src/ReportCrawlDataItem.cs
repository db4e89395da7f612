/*
 * One crawl row for reporting: its title, status and message, when it was created, started and
 * ended, its duration, and how many items succeeded, failed or warned. EndTime is nullable.
 */
using System;

namespace DorbeRex.Search.DataAccess
{
    public class ReportCrawlDataItem : ItemBase
    {
        public int CrawlId { get; set;}

        public string CrawlTitle { get; set;}

        public string Status { get; set;}

        public string Message { get; set;}

        public DateTime CreatedAt { get; set;}

        public DateTime StartTime { get; set;}

        public DateTime? EndTime { get; set;}

        public int Duration { get; set;}

        public int SuccessfullItemsCount { get; set;}

        public int ErrorItemsCount { get; set;}

        public int WarningItemsCount { get; set;}
    }
}
