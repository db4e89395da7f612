using DorbeRex.Search.Logging;

namespace DorbeRex.Search.Service.Interfaces
{
    /// <summary>
    /// This class is used to inject all SPW custom pagination logic into connector full crawl
    /// natice .Net libraries.  This allows us to separate core logic from SPW specific logic.
    /// </summary>
    public class CustomPaginationProcessor
    {
        private static readonly ILogger log = LogManager.GetLogger(typeof(CustomPaginationProcessor));

        private readonly LogSniffer _sniffer;
        /// <summary>
        /// The sniffer is shared with the caller, and GetCustomPaging clears it after copying its
        /// text into a result.
        /// </summary>
        public CustomPaginationProcessor(LogSniffer sniffer)
        {
            _sniffer = sniffer;
        }

        public CrawlReturn GetCustomPaging(System.DateTime lastUpdate, string crawler, int crawlID, int contentID, int maxReturns)
        {
            log.Debug("Before Utilities.CustomPaging:" + System.DateTime.Now.ToLongTimeString());
            var ret = Utilities.CustomPaging(lastUpdate, crawler, crawlID, contentID, maxReturns);
            log.Debug("After Utilities.CustomPaging:" + System.DateTime.Now.ToLongTimeString());
            // Trace text is attached and the sniffer cleared only when a page comes back, so after
            // a null result the collected text is kept for the next call.
            if (ret != null)
            {
                ret.traceInfo = Utilities.CleanString(_sniffer.ToString(), true, " ");
                _sniffer.Clear();
                return ret;
            }
            return null;
        }

        public void SetCustomPaging(CrawlReturn rt, string crawler, int crawlID, int contentID, int maxReturns)
        {
            log.Debug("Before Utilities.CustomFullCrawlFix:" + System.DateTime.Now.ToLongTimeString());
            CrawlReturn page = Utilities.CustomFullCrawlFix(rt, crawler, crawlID, contentID, maxReturns);
            // The caller keeps rt, so the trimmed page is copied into it.
            if (page == null)
                return;
            rt.items = page.items;
            rt.moreExist = page.moreExist;
            rt.lastUpdateDate = page.lastUpdateDate;
            log.Debug("After Utilities.CustomFullCrawlFix:" + System.DateTime.Now.ToLongTimeString());
        }
    }
}
