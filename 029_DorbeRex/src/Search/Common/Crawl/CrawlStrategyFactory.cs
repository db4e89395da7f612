/*
 * Chooses how an incremental crawl runs for a content source. The factory passes its one
 * data-access factory to every strategy it builds. For a WsConnectionItem it deserializes the
 * connection's discovery XML into DiscoveryInfo and returns the delta strategy when
 * UseDeltaForIncremental is set. Otherwise it returns the plain strategy, which calls the supplied
 * crawler once with its fourth flag true and returns that result as is.
 */
#region Using Directives

using System;

using DorbeRex.Search.DataAccess;
using DorbeRex.Search.Service.Interfaces;
using DorbeRex.Toolkit.Common;

#endregion

namespace DorbeRex.Search.Common.Crawl
{
    public class CrawlStrategyFactory
    {
        private IDalServiceFactory _dalFactory;
        public CrawlStrategyFactory(IDalServiceFactory dalFactory)
        {
            _dalFactory = dalFactory;
        }

        internal IIncrementalCrawlStrategy GetIncrementalCrawlStrategy(ContentItem contentItem, ConnectionItem connectionItem) 
        {
            if (connectionItem is WsConnectionItem)
            {
                WsConnectionItem wsConnectionItem = (connectionItem as WsConnectionItem);
                DiscoveryInfo discInfo = (DiscoveryInfo)CommonFunctions.DeSerialize(CommonMethods.MyToString(wsConnectionItem.WsDiscoveryXml), typeof(DiscoveryInfo));
                if (discInfo.UseDeltaForIncremental)
                    return new IncrementalWithDeltaCrawlStrategy(_dalFactory, contentItem);
            }
            // Reached for every connection that is not a WsConnectionItem, and for those whose
            // discovery info leaves the delta flag off.
            return new IncrementalCrawlStrategy(_dalFactory); 
        }
    }

    internal class IncrementalCrawlStrategy: IIncrementalCrawlStrategy
    {
        private IDalServiceFactory _dalFactory;

        public IncrementalCrawlStrategy(IDalServiceFactory dalFactory)
        {
            _dalFactory = dalFactory;
        }

        public CrawlItemCollection ExecuteCrawl(Func<string, string, SyncToken, bool, bool, CrawlItemCollection> crawler, string folderID, string folderSubId, SyncToken syncToken, bool isFirstPage)
        {
            return crawler.Invoke(folderID, folderSubId, syncToken, true, isFirstPage);
        }
    }
}
