/*
 * Declares what a crawl source must offer for indexing: crawling a folder fully or by changes,
 * fetching per-item data and reporting an execution context. The underlying source is exposed
 * through the CrawlSource property.
 */
using System.Threading;
using DorbeRex.Search.Common.Crawl;
using DorbeRex.Search.Service.Interfaces.V4;
using DorbeRex.Toolkit.Common;
using DorbeRex.Toolkit.Common.Crawl;

namespace DorbeRex.Search.Common.Crawl
{
    public interface IIndexableCrawlSource
    {
        iCrawlSource CrawlSource { get; }
        CrawlItemCollection Crawl(string parentFolderId, string folderId, SyncToken syncToken, bool isIncremental, CrawlType crawlType, CancellationToken cancellationToken);
        /// <summary>
        /// securityOnly is passed by reference, so the implementation can read it and also change
        /// the caller's value.
        /// </summary>
        CrawlItemCollection DoCrawlChanges(string parentFolderId, string folderId, SyncToken syncToken, ref bool securityOnly, bool isFirstPage, CancellationToken cancellationToken);
        /// <summary>
        /// Besides the returned item data, two hash values come back through out parameters.
        /// </summary>
        CrawlItemData GetItemData(string id, string subId, string folderId, string folderSubId, string extension, bool isIncremental, bool securityOnly,
            FetchTypeFlags fetchTypeFlags, string crawlUrl, out int membersHash, out int groupsHash);
        string GetExecutionContext();
    }
}
