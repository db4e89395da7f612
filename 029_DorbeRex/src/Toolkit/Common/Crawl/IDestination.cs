using System.Collections;
using System.Text;
using DorbeRex.Search.Common;
using System.Collections.Generic;
using DorbeRex.Search.DataAccess;

namespace DorbeRex.Toolkit.Common.Crawl
{
    /// <summary>
    /// Represents a contract that describes the implementation requirements for a custom destination.
    /// </summary>
    /// <remarks>
    /// Note: Manifest converse support is not yet supported. Simply provide a constructor so that instances of the
    /// class in question can be constructed in a consistent manner.
    /// 
    /// Note: Some features that are supported on the crawl item (security metadata) are not supported;
    /// which are, Security and AccessToken properties should not be populated.
    /// </remarks>
    public interface IDestination {

        /// <summary>
        /// Shared cache state; CacheHTLock is the lock object expected around access to CacheHT.
        /// </summary>
        int destID { get; set; }
        Hashtable CacheHT { get; set; }
        object CacheHTLock { get; set; }
        TraceLevelEnum traceLevel { get; set; }

        void Init();

        void SyncMetadata(MetadataField[] metadataFields);

        List<string> MetadataDiagnostics(MetadataField[] metadataFields);

        /// <summary>
        /// Returns the next sync ID as an integer.
        /// </summary>
        int IncrementSyncId();

        /// <summary>
        /// trace is passed by reference so the implementation can append messages the caller reads.
        /// </summary>
        int FlushRemoteContent(ref StringBuilder trace);

        /// <summary>
        /// cacheOnly limits the flush to cached content instead of all content for targetId and
        /// contentId.
        /// </summary>
        int FlushContent(bool cacheOnly, int targetId, int contentId,
            ref StringBuilder trace);

        string GetIndexName(string contentName);

        /// <summary>
        /// Expands a batch of deletions to the related items that must be removed with it.
        /// </summary>
        CrawlItem[] GetRelatedItemsToDelete(CrawlItem[] ci);

        IEnumerable<string> GetExistingChildItemIds(CrawlItemData[] ci, string parentIdPropertyName);

        ProcessResultWrapper DeleteContent(CrawlItem[] ci);

        /// <summary>
        /// maxTextSize caps the text sent for each item during updates and adds.
        /// </summary>
        ProcessResultWrapper UpdateContent(CrawlItemData[] ci, int maxTextSize);

        ProcessResultWrapper AddContent(CrawlItemData[] ci, int maxTextSize);

        iDestinationExtensibleUI GetDiscoveryInfo();

        string GetDiagnosticInformation(IEnumerable<ContentMetadataItem> contentMetadataItems);
    }
}
