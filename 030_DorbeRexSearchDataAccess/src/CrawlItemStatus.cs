/*
 * States of a crawl queue item, New through Failed, numbered 0 to 3.
 */
namespace DorbeRex.Search.DataAccess
{
    public enum CrawlItemStatus
    {
        New = 0,
        Batched = 1,
        Finished = 2,
        Failed = 3
    }
}
