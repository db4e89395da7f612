/*
 * Crawl log item outcomes, numbered Error 0, Warning 1, Success 2.
 */
namespace DorbeRex.Search.DataAccess
{
    public enum CrawlLogItemStatus
    {
        Error = 0,
        Warning = 1,
        Success = 2
    }
}
