using DorbeRex.Search.Common;
using DorbeRex.Search.DataAccess;

namespace RallaRen.Search.WebApp.Services
{
    /// <summary>
    /// Gives the document service the crawl source of a content source.
    /// </summary>
    public interface IDocumentServiceCrawlSourceFactory
    {
        iCrawlSource GetCrawlSource(string handlerClass, int contentId, IDalServiceFactory dalFactory, CrawlSourceSettings crawlSourceSettings);
    }
}
