/*
 * Kind of change a crawl log item records: add, update or delete.
 */
namespace DorbeRex.Search.DataAccess
{
    public enum CrawlLogItemChangeType
    {
        Add = 0,
        Update = 1,
        Delete = 2
    }
}
