/*
 * Builds the incremental crawl result for one folder. ProcessFolder delegates to
 * PerformIncrementalCrawl, which either pages through the connector's enumeration of the folder
 * or, once enumeration is exhausted or the state is already in additional-changes mode, reads
 * pages of additional changes through EnumerateAdditionalChangesPage and GetAdditionalChanges.
 * Paging state travels in the FolderState passed in, whose sync tokens are advanced in place, and
 * in CurrentFolderNewState, a copy returned only when more pages exist. Known subfolders of the
 * folder are loaded once per crawl into MemoryCache and merged into each result. Failures mark the
 * destination record as completed with errors and are rethrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Caching;
using RallaRen.Search.JobFramework.DistributedJobs.DestinationSync;
using DorbeRex.Search.Common;
using DorbeRex.Search.DataAccess;
using DorbeRex.Search.DataAccess.DbImpl;
using DorbeRex.Search.Logging;
using DorbeRex.Search.Service.Interfaces;
using SyncToken = DorbeRex.Search.Service.Interfaces.V4.SyncToken;
using DorbeRex.Toolkit.Common;
using CrawlItem = DorbeRex.Search.Common.CrawlItem;

namespace RallaRen.Search.JobFramework.DistributedJobs
{
    public class IncrementalCrawlFolderProcessor : FolderProcessorBase
    {
        private static readonly ILogger _logger = LogManager.GetLogger(typeof(IncrementalCrawlFolderProcessor));
        
        public IncrementalCrawlFolderProcessor(DestinationSyncDistributedJobData jobData)
            : base(jobData)
        {
        }

        protected override CrawlResult ProcessFolder(FolderState state)
        {
            try
            {
                return PerformIncrementalCrawl(state);
            }
            catch (Exception ex)
            {
                // Records the failure as a connector error on the processing context before
                // rethrowing, so the caller still sees the exception.
                ItemProcessingContext.AddError(Source.Connector, ex.Message, "");
                throw;
            }
        }
        
        private CrawlResult PerformIncrementalCrawl(FolderState state)
        {
            _logger.Debug("Performing incremental crawl for folder. Folder id: '" + state.FolderId + "'. CrawlItemState: '" + state + "'");

            // Obtained outside the try so the catch block can update the destination record.
            var destinationService = _dalServiceFactory.GetDestinationService();
            try
            {
                var result = new CrawlResult();
                    List<CrawlItemState> deletedItems = null;
                    // A state already in additional-changes mode skips enumeration entirely and
                    // reads only the next page of changes.
                    if (state.IsInAdditionalChangesMode)
                    {
                        EnumerateAdditionalChangesPage(result, state);
                    }
                    else
                    {
                        // An empty PageToken means the first page, requested as a Full crawl; any
                        // other token requests the next page as Paging. A null collection is
                        // turned into an InvalidOperationException, which the catch below handles
                        // like any other crawl failure.
                        var collection = _crawlSource.Crawl(state.FolderId, state.FolderSubId, state.NextEnumerationSyncToken, true, state.PageToken == SyncToken.Empty ? CrawlType.Full : CrawlType.Paging, ItemProcessingContext.CancellationToken) ?? throw new InvalidOperationException("Crawl returned a null collection");

                        
                        _logger.Debug($"Retrieved '{collection.Count}' items from connector");

                        // A deleted folder contributes its children, marked deleted, instead of
                        // crawl items, and leaves HasMorePages and the enumeration token
                        // unchanged.
                        if (!collection.deleted)
                        {                        
                            result.Items.AddRange(collection.Cast<CrawlItem>().Select(x => CreateItemState(x, _jobData.DestinationItem.Id)));
                            // The enumeration token is written back into the caller's state, so a
                            // later call on the same state continues from this page.
                            result.HasMorePages = collection.moreExist;
                            state.NextEnumerationSyncToken = collection.NextSyncToken;
                            
                            if (result.HasMorePages)
                            {
                                // The continuation copies the folder's identity and tokens, with
                                // PageToken and NextEnumerationSyncToken both set to the
                                // connector's next token. FailedPage is carried forward as that
                                // new token only when the current state already had one.
                                result.CurrentFolderNewState = new FolderState
                                {
                                    Id = state.Id,
                                    SubId = state.SubId,
                                    UniqueHash = state.UniqueHash,
                                    FolderId = state.FolderId,
                                    FolderSubId = state.FolderSubId,
                                    FolderHash = state.FolderHash,
                                    PageToken = collection.NextSyncToken,
                                    LastUpdateTime = collection.LastUpdateDate,
                                    DestinationId = state.DestinationId,  
                                    FailedPage = state.FailedPage != null ? collection.NextSyncToken : (SyncToken?)null,
                                    FolderParent = state.FolderParent,
                                    LastFullCrawlId = state.LastFullCrawlId,
                                    NextEnumerationSyncToken = collection.NextSyncToken,
                                    NextAdditionalChangesSyncToken = state.NextAdditionalChangesSyncToken,
                                    LastCrawlStartDate = state.LastCrawlStartDate
                                };
                            }
                            else
                            {
                                
                                // Change-log entries are keyed by folder id and sub id joined with
                                // a bar; for example, folder "12" with sub id "3" gives "12|3".
                                var key = state.FolderId + "|" + state.FolderSubId;
                                // These entries are added only after the last enumeration page,
                                // each one once.
                                if (_jobData.PermanentChangeLogItems.ContainsKey(key))
                                {
                                    foreach (var logItem in _jobData.PermanentChangeLogItems[key])
                                    {
                                        var uniqueHash = CommonFunctions.CalculateUniqueHash(logItem.id, logItem.subid, logItem.folderid, logItem.foldersubid);
                                        // An entry whose unique hash is already among the crawled
                                        // items is skipped, so the connector's version of that
                                        // item is kept.
                                        if (result.Items.Where(i => i.UniqueHash == uniqueHash).FirstOrDefault() == null)
                                        {
                                            result.Items.Add(new ItemState
                                            {
                                                Id = logItem.id,
                                                SubId = logItem.subid,
                                                FolderId = logItem.folderid,
                                                FolderSubId = logItem.foldersubid,
                                                UniqueHash = uniqueHash,
                                                FolderHash = CommonFunctions.CalculateFolderHash(logItem.folderid, logItem.foldersubid),
                                                Extension = "spw",
                                                DestinationId = _jobData.DestinationItem.Id,
                                                RetryCount = logItem.errorCount
                                            });
                                        }
                                    }
                                }

                                // After the final enumeration page, the first page of additional
                                // changes is read in the same call. This overwrites HasMorePages
                                // and may set a continuation state in additional-changes mode.
                                EnumerateAdditionalChangesPage(result, state);
                            }
                        }
                        else
                        {
                            deletedItems = GetChildrenAsDeleted(state, false);
                            result.Items.AddRange(deletedItems);
                        }

                        // Updated for both deleted and live folders, but not in additional-changes
                        // mode.
                        state.LastUpdateTime = collection.LastUpdateDate;
                    }

                // The key depends only on the crawl id, so the parent-to-subfolder map is fetched
                // once per crawl and shared by every folder processed in it.
                var cacheKey = string.Format($"SubFolders_{_crawlId}");
                var cache = MemoryCache.Default;
                var subFolderDict = (Dictionary<string, List<CrawledItem>>)cache[cacheKey];


                    // Double-checked locking: the cache is checked again under FolderByParentSync,
                    // so only one thread calls the service while the others wait and then reuse
                    // its result.
                    if (subFolderDict == null)
                    {
                        lock (_jobData.FolderByParentSync)
                        {
                            subFolderDict = (Dictionary<string, List<CrawledItem>>)MemoryCache.Default[cacheKey];
                            if (subFolderDict == null)
                            {
                                subFolderDict = _jobData.DistributedJobService.GetAllFoldersByParent(_jobData.DestinationId, _jobData.ContentId, _crawlId);
                                // The 30-minute sliding expiration keeps the map alive while
                                // folders keep reading it.
                                MemoryCache.Default.Add(cacheKey, subFolderDict, new CacheItemPolicy { SlidingExpiration = TimeSpan.FromMinutes(30) });
                            }
                        }
                    }

                    
                // The map is looked up by this folder's UniqueHash; when there is no entry,
                // subFolders stays null and the merge is skipped.
                subFolderDict.TryGetValue(state.UniqueHash, out var subFolders);

                if (subFolders != null)
                {
                    _logger.Debug($"Retrieved {subFolders.Count} subfolders for folderid: {state.FolderId} and foldersubId: {state.FolderSubId}");
                    
                    foreach (var folder in subFolders)
                    {
                        // Assumes any result item with the subfolder's hash is a FolderState; the
                        // cast throws otherwise.
                        FolderState currentSubFolderState = (FolderState)result.Items.Where(cr => cr.UniqueHash == folder.UniqueHash).FirstOrDefault();
                        if (currentSubFolderState != null)
                        {
                            // A subfolder returned by the connector keeps its crawled data but
                            // takes its stored failed page, update time and sync tokens.
                            currentSubFolderState.Existing = true;
                            currentSubFolderState.FailedPage = folder.FailedPage;
                            currentSubFolderState.LastUpdateTime = DateTime.SpecifyKind(folder.LastUpdateDate, DateTimeKind.Utc);
                            currentSubFolderState.NextAdditionalChangesSyncToken = folder.NextAdditionalChangesSyncToken;
                            currentSubFolderState.NextEnumerationSyncToken = folder.NextEnumerationSyncToken;
                        }
                        else
                        {
                            // A known subfolder missing from this page is added from the stored
                            // record, so the result includes every known subfolder of this folder.
                            currentSubFolderState = new FolderState
                            {
                                Id = folder.SourceId,
                                SubId = folder.SourceSubId,
                                FolderId = folder.SourceFolderId,
                                FolderSubId = folder.SourceFolderSubId,
                                UniqueHash = folder.UniqueHash,
                                FolderHash = CommonFunctions.CalculateFolderHash(folder.SourceFolderId, folder.SourceFolderSubId),
                                DestinationId = _jobData.DestinationItem.Id,                                                            
                                LastUpdateTime = DateTime.SpecifyKind(folder.LastUpdateDate, DateTimeKind.Utc),
                                NextAdditionalChangesSyncToken = folder.NextAdditionalChangesSyncToken,
                                NextEnumerationSyncToken = folder.NextEnumerationSyncToken,
                                Existing = true
                            };

                            result.Items.Add(currentSubFolderState);                            
                        }
                    }
                }
                
                    // Recomputed over all result items, including deleted children, and used only
                    // for the count in the log line.
                    deletedItems = result.Items.Where(i => i.IsDeleted).ToList();

                _logger.Debug($"Returning {result.Items.Count} items for folder id: {state.FolderId} after incremental crawl. Deleted items: {deletedItems.Count}");

                return result;                
            }

            catch (Exception ex)
            {
                ThreadAbortExceptionHandler.HandleException(ex);
                _logger.Error("Error doing a crawl: ", ex);
                

                // A non-recoverable failure is only logged as a warning here; the alert text
                // written below tells the two cases apart.
                if (ex is DorbeRex.Search.Common.Crawl.NonRecoverableCrawlException)
                {
                    _logger.Warn("Incremental crawl of folder with ID '{0}' and SubID '{1}' failed and cannot be recovered by subsequent incremental crawls. A full crawl of the folder is required.", state.FolderId, state.FolderSubId);
                }

                // The destination is reloaded and saved with CompletedWithErrors and an alert
                // holding the exception message, then the exception is rethrown to ProcessFolder.
                var destination = destinationService.Get(_jobData.DestinationItem.Id);
                destination.LastSyncStatus = JobStatus.CompletedWithErrors.ToString();
                destination.Alerts = $"{(ex is DorbeRex.Search.Common.Crawl.NonRecoverableCrawlException ? "Incremental crawl failed and cannot be recovered. Full crawl is required." : "Incremental crawl failed, but can be recovered by subsequent incremental crawl.")} [{ex.Message}]";
                destinationService.Save(destination);
                throw;
            }
        }
        
        /// <summary>
        /// Reads one page of connector changes and keeps only items already indexed for this
        /// content and destination, then advances the state's additional-changes token and sets
        /// HasMorePages.
        /// </summary>
        private void EnumerateAdditionalChangesPage(CrawlResult result, FolderState state)
        {
            // The first additional-changes page is the one read before the folder state has
            // entered additional-changes mode.
            var additionalChanges = GetAdditionalChanges(state.FolderId, state.FolderSubId, state.NextAdditionalChangesSyncToken, !state.IsInAdditionalChangesMode);
            _logger.Debug($"GetAdditionalChanges retrieved '{additionalChanges?.Count}' items from connector");

            var crawlItems = additionalChanges.Cast<CrawlItem>().ToList();
            var crawlItemUniqueHashes = new Dictionary<string, string>();
            foreach (var crawlItem in crawlItems)
            {
                // Items are de-duplicated by id, and the first report's hash is kept; for example,
                // if id "A" arrives twice, one hash is stored and a warning is logged.
                if (!crawlItemUniqueHashes.ContainsKey(crawlItem.id))
                    crawlItemUniqueHashes.Add(crawlItem.id, CommonFunctions.CalculateUniqueHash(crawlItem.id, crawlItem.subid, crawlItem.folderid, crawlItem.foldersubid));
                else
                    _logger.Warn("Item with Id " + crawlItem.id + " was reported more than once by the connector.");
            }

            // Only the unique hashes are sent; the keys of the returned dictionary are the hashes
            // already indexed.
            var changedIndexedItems = _jobData.DistributedJobService.GetExistingItems(_jobData.ContentId, _jobData.DestinationId, crawlItemUniqueHashes.Values.ToList());
            // Maps the indexed hashes back to connector ids. For example, if the connector reports
            // A and B and only A's hash is indexed, only A is kept.
            var changedIndexedItemsIds = crawlItemUniqueHashes.Where(x => changedIndexedItems.Keys.Contains(x.Value)).Select(y => y.Key).ToList();

            // Changes for items not yet indexed are dropped here.
            result.Items.AddRange(crawlItems.Where(y => changedIndexedItemsIds.Contains(y.id)).Select(x => CreateItemState(x, _jobData.DestinationItem.Id)));

            state.NextAdditionalChangesSyncToken = additionalChanges.NextSyncToken;
            result.HasMorePages = additionalChanges.moreExist;

            // The continuation state is flagged IsInAdditionalChangesMode, so the next call skips
            // enumeration and continues from NextAdditionalChangesSyncToken.
            if (result.HasMorePages)
            {
                result.CurrentFolderNewState = new FolderState
                {
                    Id = state.Id,
                    SubId = state.SubId,
                    UniqueHash = state.UniqueHash,
                    FolderId = state.FolderId,
                    FolderSubId = state.FolderSubId,
                    FolderHash = state.FolderHash,
                    PageToken = additionalChanges.NextSyncToken,
                    LastUpdateTime = additionalChanges.LastUpdateDate,
                    DestinationId = state.DestinationId,
                    FailedPage = state.FailedPage != null ? additionalChanges.NextSyncToken : (SyncToken?)null,
                    FolderParent = state.FolderParent,
                    LastFullCrawlId = state.LastFullCrawlId,
                    NextAdditionalChangesSyncToken = additionalChanges.NextSyncToken,
                    LastCrawlStartDate = state.LastCrawlStartDate,
                    IsInAdditionalChangesMode = true
                };
            }
        }
        
        /// <summary>
        /// Returns an empty collection when the connector returns null, so callers can enumerate
        /// the result without a null check.
        /// </summary>
        private CrawlItemCollection GetAdditionalChanges(string folderId, string folderSubId, SyncToken deltaSyncToken, bool isFirstPage)
        {
            bool isSpecialPageNeedToBeCalled = false;

            // The flag passed by reference starts false, and the value the connector writes into
            // it is not read after the call.
            var collection = _crawlSource.DoCrawlChanges(folderId, folderSubId, deltaSyncToken, ref isSpecialPageNeedToBeCalled, isFirstPage, ItemProcessingContext.CancellationToken) ?? new CrawlItemCollection();

            return collection;
        }
    }
}
