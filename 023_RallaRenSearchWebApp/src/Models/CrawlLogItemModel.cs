/*
 * Adds a read-only text form of LastUpdate to crawl log entries.
 */
using DorbeRex.Search.DataAccess;

namespace RallaRen.Search.WebApp.Models
{
    public class CrawlLogItemModel : CrawlLogItem
    {
        public string TimeStamp
        {
            get { return LastUpdate.ToString(); }
        }
    }
}
