/*
 * Processes one page of a folder during a full enumeration crawl and, at the end, produces
 * deletions for stored items the crawl never saw. ProcessFolder asks the crawl source for the
 * page, records every enumerated unique hash in the store, and chooses which children to return.
 * On a non-incremental crawl it returns all of them; otherwise it returns folders, new items,
 * items whose change hash differs and items listed in the permanent change log. When the source
 * reports more pages it builds a follow-up folder state carrying the next sync token.
 * CleanupFolder pages through stored items not enumerated by this job history and returns them as
 * deleted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DorbeRex.Search.Common;
using DorbeRex.Search.DataAccess;
using DorbeRex.Search.DataAccess.DbImpl;
using DorbeRex.Search.Logging;
using DorbeRex.Search.Service.Interfaces.V4;
using DorbeRex.Toolkit.Common;

namespace RallaRen.Search.JobFramework.CrawlJobs
{
    public class FullEnumerationFolderProcessor : FolderProcessorBase
    {
        private static readonly ILogger _logger = LogManager.GetLogger(typeof(FullEnumerationFolderProcessor));

        /// <summary>
        /// Returns true if incremental crawl
        /// </summary>
        private bool _isIncremental = false;

        public FullEnumerationFolderProcessor(CrawlJobData jobData) : base(jobData)
        {            
            _isIncremental = jobData.IsIncremental;
        }

        protected override CrawlResult ProcessFolder(FolderState state)
        {
            var destinationService = _dalServiceFactory.GetDestinationService();

            CrawlItemCollection enumerated;
            try
            {
                // An empty sync token starts the folder from its first page as a full crawl, while
                // any other token continues from the page it points to; both calls pass
                // isIncremental false to the source.
                enumerated = (state.NextEnumerationSyncToken == SyncToken.Empty
                    ? _crawlSource.Crawl(state.FolderId, state.FolderSubId, state.NextEnumerationSyncToken,
                        isIncremental: false, CrawlType.Full, ItemProcessingContext.CancellationToken)
                    : _crawlSource.Crawl(state.FolderId, state.FolderSubId, state.NextEnumerationSyncToken,
                        isIncremental: false, CrawlType.Paging, ItemProcessingContext.CancellationToken));

                var crawlResult = new CrawlResult
                {
                    Items = new List<CrawlItemState>(),
                    HasMorePages = enumerated.moreExist
                };


                //if the current Url is missing then get his children with deleted flag=true
                if (enumerated.deleted)
                {
                    // When the source reports the folder as deleted, its stored children are
                    // returned as soft deletes and nothing else from this page is processed.
                    var deletedStates = GetChildrenAsDeleted(state, hardDelete: false);
                    crawlResult.Items.AddRange(deletedStates);
                                            
                    state.IsDeleted = true; // crawled folder is deleted               

                    return crawlResult;
                }

                // Duplicates within the page are dropped by unique hash, and the first occurrence
                // is kept.
                var crawledStates = enumerated
                    .Cast<CrawlItem>()
                    .Select(x => CreateItemState(x, _jobData.DestinationItem.Id))
                    .DistinctBy(item => item.UniqueHash)
                    .ToList();

                // Deleted entries are left out, so only items still present are recorded as
                // enumerated and can come back as existing.
                var uniqueHashesOfCrawledItems = crawledStates
                    .Where(item => !item.IsDeleted)
                    .Select(item => item.UniqueHash);

                // update "EnumerationFlag" for existing items and get their "ChangeIndicatorHash"
                var existingItems =
                    _jobData.CrawlJobService.UpdateEnumeratedItems(_jobData.ContentId, _jobData.DestinationId,
                        _jobHistoryId,
                        uniqueHashesOfCrawledItems);

                // Items already in the store are flagged as existing. They keep their stored
                // failed page and fall back to the folder's own failed page when none is stored.
                foreach (var existingItem in crawledStates.Where(item => existingItems.ContainsKey(item.UniqueHash)))
                {
                    existingItem.Existing = true;
                    existingItem.FailedPage = existingItems[existingItem.UniqueHash].FailedPage ?? state.FailedPage;
                }

                // Set FailedPage to all children
                var childFolderStates = crawledStates.OfType<FolderState>().ToList();

                // if crawl is not "incremental" or was suspended on last page (Empty token), then process all items
                if ((_isIncremental == false) || state.FailedPage == SyncToken.Empty)
                {
                    crawlResult.Items.AddRange(crawledStates);

                    if (state.FailedPage == SyncToken.Empty)
                        foreach (var initialChildState in childFolderStates)
                            initialChildState.FailedPage = SyncToken.Empty; // do not enumerate subfolders twice
                }
                else
                {
                    // otherwise add new items, folders and skip existing items which are unchanged
                    crawlResult.Items.AddRange(childFolderStates);

                    // On an incremental crawl, unchanged existing items are dropped. Only items
                    // missing from the store, or whose change indicator hash differs from the
                    // stored one, are returned; for example, a stored hash A against a crawled
                    // hash B keeps the item.
                    var currentChildItemStates = crawledStates.OfType<ItemState>().ToList();

                    var newItems = currentChildItemStates.Where(item => !existingItems.ContainsKey(item.UniqueHash));
                    crawlResult.Items.AddRange(newItems);

                    var updatedItems = currentChildItemStates.Where(item =>
                    {
                        if (existingItems.ContainsKey(item.UniqueHash))
                        {
                            var comparisonValue = item.ChangeIndicatorHash;
                            return comparisonValue != existingItems[item.UniqueHash].ChangeIndicatorHash;
                        }

                        return false;
                    });
                    crawlResult.Items.AddRange(updatedItems);

                    // This runs after the other additions so it can skip any item that is already
                    // in the result.
                    AddItemsFromPermanentChangeLog(state, existingItems, crawlResult);
                }

                // The folder state records this page's update date and next token. Once the last
                // page is reached, LastUpdateTime is replaced by the crawl start date.
                state.LastUpdateTime = enumerated.LastUpdateDate;
                state.NextEnumerationSyncToken = enumerated.NextSyncToken;

                if (crawlResult.HasMorePages)
                {
                    // This runs before FailedPage is cleared below, so the follow-up state still
                    // carries the folder's failed page.
                    CreateNewStateForNextPage(state, enumerated, crawlResult);
                }
                else
                {
                    state.LastUpdateTime = state.LastCrawlStartDate;
                }

                state.FailedPage = null; // reset, because FailedPage was successfully processed

                return crawlResult;
            }
            catch (Exception exc)
            {
                // Any failure is logged and recorded as a connector error on the processing
                // context, then rethrown to the caller.
                _logger.Error("Error during enumeration: ", exc);
                ItemProcessingContext.AddError(Source.Connector, exc.Message, "");                

                throw;
            }
        }

        /// <summary>
        /// Copies the folder's identity and crawl bookkeeping into a fresh state whose page token
        /// and enumeration token are both the next sync token. When that token is not empty, the
        /// next ProcessFolder call on this state takes the paging branch.
        /// </summary>
        private static void CreateNewStateForNextPage(FolderState state, CrawlItemCollection crawlPage, CrawlResult result)
        {
            result.CurrentFolderNewState = new FolderState()
            {
                Id = state.Id,
                SubId = state.SubId,
                UniqueHash = state.UniqueHash,
                FolderId = state.FolderId,
                FolderSubId = state.FolderSubId,
                FolderHash = state.FolderHash,
                
                PageToken = crawlPage.NextSyncToken,
                LastUpdateTime = crawlPage.LastUpdateDate,
                DestinationId = state.DestinationId,
                FailedPage = state.FailedPage,

                FolderParent = state.FolderParent,
                LastFullCrawlJobHistoryId = state.LastFullCrawlJobHistoryId,
                
                NextEnumerationSyncToken = crawlPage.NextSyncToken,
                LastCrawlStartDate = state.LastCrawlStartDate,
                NextAdditionalChangesSyncToken = state.NextAdditionalChangesSyncToken,
                Url = state.Url,
                Existing = state.Existing
            };
        }

        /// <summary>
        /// Tries to find items in changes cache (by parent folder id) which were:
        ///    1) updated (i.e. hash exists)
        ///    2) still not crawled (i.e. item not present in CrawlResult)
        /// and adds them to the current crawl result
        /// </summary>
        private void AddItemsFromPermanentChangeLog(
            FolderState state, 
            Dictionary<string, ExistingItem> existingItems, 
            CrawlResult result)
        {
            // Hashes of everything already in the result, so a change log entry is never added
            // twice.
            var crawledItemHashes =
                new HashSet<string>(result.Items.Select(item => item.UniqueHash));

            // Change log entries are grouped under the folder id and sub id joined with a pipe.
            var key = state.FolderId + "|" + state.FolderSubId;            
            if (_jobData.PermanentChangeLogItems.TryGetValue(key, out var changeLogItems))
            {                
                foreach (var changeLogItem in changeLogItems)
                {
                    var uniqueHash = CommonFunctions.CalculateUniqueHash(
                        changeLogItem.id, changeLogItem.subid, 
                        changeLogItem.folderid, changeLogItem.foldersubid, 
                        isFolder: false
                        );

                    // existingItems holds only hashes enumerated on this page that are found in
                    // the store. An entry is therefore added only when its item is on this page
                    // and was dropped above as unchanged.
                    if (existingItems.ContainsKey(uniqueHash) && !crawledItemHashes.Contains(uniqueHash))
                    {
                        // The retry count is carried over from the change log entry's error count.
                        result.Items.Add(new ItemState()
                        {
                            Id = changeLogItem.id,
                            SubId = changeLogItem.subid,
                            FolderId = changeLogItem.folderid,
                            FolderSubId = changeLogItem.foldersubid,
                            UniqueHash = uniqueHash,
                            FolderHash = CommonFunctions.CalculateFolderHash(changeLogItem.folderid, changeLogItem.foldersubid),
                            Extension = "spw", // special extension is required for change log items                                
                            DestinationId = _jobData.DestinationItem.Id,
                            RetryCount = changeLogItem.errorCount,
                            Existing = true
                        });
                    }
                }                
            }
        }

        /// <summary>
        /// Runs the store-side cleanup, which marks folders whose ascendants failed and deletes
        /// folders this job did not enumerate. It then returns one page of up to MaxPageSize stored
        /// items that were not enumerated, each marked deleted with its folder hash filled in.
        /// </summary>
        protected override CrawlResult CleanupFolder(CrawlJobData jobData, FolderState state)
        {
            CrawlResult result = new CrawlResult();

            _jobData.CrawlJobService.MarkFoldersWithFailedAscendants(
                _jobData.DestinationId,
                _jobData.ContentId,
                _jobHistoryId,
                _jobData.ContentSourceItem.MaxPageSize
            );
            _jobData.CrawlJobService.DeleteFoldersNotEnumeratedByCrawl(
                _jobData.DestinationId,
                _jobData.ContentId,
                _jobHistoryId,
                _jobData.ContentSourceItem.MaxPageSize
            );

            // The folder's enumeration token, as text, sets where this page starts; below it is
            // set to the last returned unique hash.
            var notEnumeratedItems = _jobData.CrawlJobService.GetItemsNotEnumeratedByCrawl(
                _jobData.DestinationId,
                _jobData.ContentId,
                _jobHistoryId,
                _jobData.ContentSourceItem.MaxPageSize,
                state.NextEnumerationSyncToken.ToString()
            );
            
            foreach (CrawledItem crawledItem in notEnumeratedItems)
            {
                var itemState = CrawlItemState.Create(crawledItem);
                
                itemState.FolderHash = CommonFunctions.CalculateFolderHash(itemState.FolderId, itemState.FolderSubId);
                itemState.IsDeleted = true;

                result.Items.Add(itemState);
            }

            // A full page means more may remain, so the same state is sent back with the last
            // item's hash as its token. With MaxPageSize 500, a page of 500 continues the cleanup
            // and a page of 120 ends it.
            if (result.Items.Count == _jobData.ContentSourceItem.MaxPageSize)
            {
                result.HasMorePages = true;
                state.NextEnumerationSyncToken = new SyncToken(result.Items.Last().UniqueHash);
                result.CurrentFolderNewState = state;
            }

            return result;
        }
    }
}
