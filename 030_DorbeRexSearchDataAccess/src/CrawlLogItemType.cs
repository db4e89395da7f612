/*
 * Tells folder entries from document entries in the crawl log.
 */
namespace DorbeRex.Search.DataAccess
{
    public enum CrawlLogItemType
    {
        Folder = 0,
        Document = 1
    }
}
