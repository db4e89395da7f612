/*
 * Computes an incremental crawl by diffing a full listing against stored state in the cache
 * database. ExecuteCrawl pages through the crawler with its fourth flag false and copies each page
 * into a temporary table. That table is named after the content source, the connection and the
 * hashed folder ids. It then asks the table service for deleted items, added items, added folders
 * and updated items, in that order. TranslateCrawledItemsList turns each group back into
 * CrawlItems, and the table is dropped before the merged result is returned.
 */
#region Using Directives
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;

using DorbeRex.Search.Logging;
using DorbeRex.Search.DataAccess;
using DorbeRex.Search.DataAccess.DbImpl;
using DorbeRex.Search.Service.Interfaces;
#endregion

namespace DorbeRex.Search.Common.Crawl
{
    class IncrementalWithDeltaCrawlStrategy : IIncrementalCrawlStrategy
    {
        static ILogger _logger = LogManager.GetLogger(typeof(IncrementalWithDeltaCrawlStrategy));

        private IDalServiceFactory _dalFactory;
        private ContentItem _contentItem;

        public IncrementalWithDeltaCrawlStrategy(IDalServiceFactory dalFactory, ContentItem contentItem)
        {
            _dalFactory = dalFactory;
            _contentItem = contentItem;
        }
        /// <summary>
        /// All paging happens inside this call, so the caller gets one collection whose moreExist
        /// is false, whatever the crawler reported.
        /// </summary>
        public CrawlItemCollection ExecuteCrawl(Func<string, string, SyncToken, bool, bool, CrawlItemCollection> crawler, string folderID, string folderSubId, SyncToken syncToken, bool isFirstPage)
        {
            // Save the last crawled items in a temp table to be compared against
            _logger.Debug($"ExecuteCrawl for folderid: {folderID} and folderSubId {folderSubId}");
            CrawlItemCollection result = new CrawlItemCollection();
            
            CrawlItemCollection pageCollectionResult = new CrawlItemCollection();
            DatabaseConnectionItem cacheDatabaseConnectionItem = _dalFactory.GetDatabaseConnectionService().Get(_contentItem.CacheDatabaseConnectionId);

            // Folder ids are hashed so arbitrary id text becomes base64 letters and digits; a null
            // or empty folderSubId adds an empty segment, giving a name such as
            // TempItemsTable_5_2_<hash>_ with a trailing underscore.
            string tempTableName = string.Format("TempItemsTable_{0}_{1}_{2}_{3}", _contentItem.Id, _contentItem.ConnectionId, GetSha256Hash(folderID), GetSha256Hash(folderSubId));
            // The explicit cast requires the factory to hand back a DbTempItemService; any other
            // non-null implementation throws InvalidCastException here.
            DbTempItemService tempItemService = (DbTempItemService)_dalFactory.GetTempItemService(cacheDatabaseConnectionItem, tempTableName);
            tempItemService.CreateTable();

            // On a first-page call the incoming token is discarded, so the crawler starts from an
            // empty token.
            if (isFirstPage)
                syncToken = SyncToken.Empty;

            do
            {
                pageCollectionResult = crawler.Invoke(folderID, folderSubId, syncToken, false, isFirstPage);
                // Each page's NextSyncToken becomes the token for the next request; the loop stops
                // once a page reports moreExist false.
                syncToken = new SyncToken(pageCollectionResult.NextSyncToken.Value);

                List<CrawledItem> pageItems = new List<CrawledItem>();
                foreach (CrawlItem ci in pageCollectionResult)
                {
                    // Each crawled item becomes a CrawledItem created by the temp service;
                    // TargetId holds the destination id as text, and isDeleted is not carried
                    // over.
                    CrawledItem tmp = tempItemService.Create();

                    tmp.SourceId = ci.id;
                    tmp.IsFolder = ci.isFolder;
                    tmp.LastUpdateDate = ci.LastUpdateDate;
                    tmp.SourceFolderId = ci.folderid;
                    tmp.SourceSubId = ci.subid;
                    tmp.SourceFolderSubId = ci.foldersubid;
                    tmp.DestinationId = _contentItem.DestinationId;
                    tmp.ErrorCount = ci.errorCount;
                    tmp.Extension = ci.extension;
                    tmp.TargetId = _contentItem.DestinationId.ToString();
                    tmp.UniqueHash = ci.uniqueHash;
                    pageItems.Add(tmp);
                    _logger.Trace("ExecuteCrawl returning item: {{isFolder: '{0}', id: '{1}', subid: '{2}', foldersubid: '{3}', lastUpdate: '{4}' {6}, deleted: '{5}'.}}", ci.isFolder, ci.id, ci.subid, ci.foldersubid, ci.LastUpdateDate, ci.isDeleted, ci.LastUpdateDate.Kind);
                }
                tempItemService.InsertItems(pageItems);
            } while (pageCollectionResult.moreExist);

            Stopwatch watch = Stopwatch.StartNew();

            // GetDeletedItems and GetUpdatedItems receive the content item and destination ids
            // (deleted also gets the folder ids), while the two added queries take no arguments.
            List<CrawledItem> deletedCrawledItems = tempItemService.GetDeletedItems(_contentItem.Id, _contentItem.DestinationId, folderID, folderSubId);
            _logger.Info($"Execute Crawl: GetDeletedItems reported {deletedCrawledItems?.Count} items. Elapsed:{watch.Elapsed}");
            // Groups accumulate in one collection in this order; only the deleted group gets
            // isDeleted true, and only the updated group gets fileChanged true.
            TranslateCrawledItemsList(result, deletedCrawledItems, folderID, folderSubId, true, false);

            watch.Restart();
            List<CrawledItem> newCrawledItems = tempItemService.GetAddedItems();
            _logger.Info($"Execute Crawl: GetAddedItems reported {newCrawledItems?.Count} items. Elapsed:{watch.Elapsed}");
            TranslateCrawledItemsList(result, newCrawledItems, folderID, folderSubId, false, false);

            watch.Restart();
            List<CrawledItem> newCrawledFolders = tempItemService.GetAddedFolders();
            _logger.Info($"Execute Crawl: GetAddedFolders reported {newCrawledFolders?.Count} folders. Elapsed:{watch.Elapsed}");
            TranslateCrawledItemsList(result, newCrawledFolders, folderID, folderSubId, false, false);

            watch.Restart();
            List<CrawledItem> updatedCrawledItems = tempItemService.GetUpdatedItems(_contentItem.Id, _contentItem.DestinationId);
            _logger.Info($"Execute Crawl: GetUpdatedItems reported {updatedCrawledItems?.Count} items. Elapsed:{watch.Elapsed}");
            TranslateCrawledItemsList(result, updatedCrawledItems, folderID, folderSubId, false, true);
            
            result.moreExist = false;

            tempItemService.DropTable();
            return result;
        }

        /// <summary>
        /// Appends one CrawlItem per CrawledItem and raises the collection's LastUpdateDate to the
        /// newest date seen, so after all four calls it holds the maximum across every group.
        /// Example: items at T1 and T3 added to a collection already at T2, with T1 &lt; T2 &lt;
        /// T3, leave it at T3.
        /// </summary>
        public void TranslateCrawledItemsList(CrawlItemCollection itemCollectionPage, List<CrawledItem> items, string folderID, string folderSubId, bool isDeleted, bool isUpdate)
        {
            foreach (CrawledItem ti in items)
            {
                CrawlItem newCrawlItem = new CrawlItem()
                {
                    extension = ti.Extension,
                    folderid = ti.SourceFolderId,
                    foldersubid = ti.SourceFolderSubId,
                    id = ti.SourceId,
                    isDeleted = isDeleted,
                    isFolder = ti.IsFolder,
                    LastUpdateDate = ti.LastUpdateDate,
                    remoteid = ti.TargetId,
                    subid = ti.SourceSubId,
                    uniqueHash = ti.UniqueHash,
                    errorCount = ti.ErrorCount,
                    fileChanged = isUpdate
                };
               
                itemCollectionPage.Add(newCrawlItem);

                // Set the LastUpdateDate of the result items as the greatest one
                if (newCrawlItem.LastUpdateDate > itemCollectionPage.LastUpdateDate)
                    itemCollectionPage.LastUpdateDate = newCrawlItem.LastUpdateDate;
            }
        }

        /// <summary>
        /// Hashes the UTF-8 bytes with SHA-256 and strips '=', '+' and '/' from the base64 text,
        /// leaving only letters and digits; null or empty input yields an empty string. A 32-byte
        /// hash encodes to 44 characters, one of them '=' padding, so at most 43 remain.
        /// </summary>
        private string GetSha256Hash(string input)
        {
            if (string.IsNullOrEmpty(input))
            {
                return string.Empty;
            }

            var sha256Managed = new SHA256Managed();
            byte[] hash = sha256Managed.ComputeHash(Encoding.UTF8.GetBytes(input));
            string base64Hash = Convert.ToBase64String(hash).Replace("=", "").Replace("+", "").Replace("/", "");

            return base64Hash;
        }
    }
}
