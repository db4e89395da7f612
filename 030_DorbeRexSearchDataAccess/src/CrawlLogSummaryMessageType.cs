/*
 * Summary message kinds numbered Success 0 to Error 2, the reverse order of CrawlLogItemStatus.
 */
namespace DorbeRex.Search.DataAccess
{
    public enum CrawlLogSummaryMessageType
    {
        Success = 0,
        Warning = 1,
        Error = 2
    }
}
