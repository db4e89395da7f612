using System.Collections.Generic;

namespace DorbeRex.Search.DataAccess
{
    /// <summary>
    /// Service which provides access to the certain DAL
    /// </summary>
    public interface ICrawlService : IDalService<CrawlsItem>
    {
        /// <summary>
        /// Returns every crawl.
        /// </summary>
        ICollection<CrawlsItem> GetAll();

        CrawlsItem GetByTitle(string title);

        /// <summary>
        /// Returns the crawls that belong to one content source.
        /// </summary>
        ICollection<CrawlsItem> GetCrawlsByContentSourceId(int contentId);
    }
}
