/*
 * Collects the items an incremental crawl of one push-connector content must sync, starting from
 * the changes queued for that content in the cache database since a start point. Queued root
 * containers without an active datastore are dropped, and every other queued row is sorted into
 * repositories, folders or documents, deduplicated and merged with changed datastores, folders
 * flagged for reprocessing and permanent change-log items. ProcessFolder picks the start point,
 * and PerformIncrementalCrawl records the pass's start time both on the instance and in a static
 * per-content map. CleanupFolder later reads that map to delete the content's queue rows. If the
 * crawl fails, the destination is saved as failed and the exception is rethrown.
 */
using DorbeRex.Search.Common;
using DorbeRex.Search.DataAccess;
using DorbeRex.Search.DataAccess.DbImpl;
using DorbeRex.Search.Logging;
using DorbeRex.Search.Service.Interfaces;
using SyncToken = DorbeRex.Search.Service.Interfaces.V4.SyncToken;
using DorbeRex.Toolkit.Common;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using RallaRen.Search.JobFramework.DistributedJobs.DestinationSync;

namespace RallaRen.Search.JobFramework.DistributedJobs
{
    /// <summary>
    /// Overrides the two folder hooks of FolderProcessorBase; data services come from the inherited
    /// _dalServiceFactory and job settings from _jobData.
    /// </summary>
    public class PushIncrementalCrawlProcessor : FolderProcessorBase
    {
        private static readonly ILogger _logger = LogManager.GetLogger(typeof(PushIncrementalCrawlProcessor));
        // Start times per content: CleanupFolder runs on another instance than the pass that took
        // the time, and another content's run must not overwrite it.
        private static readonly ConcurrentDictionary<int, DateTime> _startCrawlTimes = new ConcurrentDictionary<int, DateTime>();
        /// <summary>
        /// Start time of this instance's pass, copied into state.LastUpdateTime when the pass
        /// succeeds so the next pass asks for changes since then.
        /// </summary>
        private DateTime _startCrawlTime;
        public PushIncrementalCrawlProcessor(DestinationSyncDistributedJobData jobData)
            : base(jobData)
        {
        }
        /// <summary>
        ///     Performs Incremental Crawl of the folder for push connector
        /// </summary>
        /// <param name="state">state of the folder crawl</param>
        /// <returns>status of the crawl</returns>
        protected override CrawlResult ProcessFolder(FolderState state)
        {
            try
            {
                // An existing folder resumes from its own last update time; a new one starts from
                // the content source's crawl start date. The page token is converted to a page
                // number and passed along.
                return PerformIncrementalCrawl(state, state.Existing ? state.LastUpdateTime : _jobData.ContentSourceItem.CrawlStartDate, SyncTokenUtils.SyncTokenToPageNumber(state.PageToken));
            }
            catch (Exception exp)
            {
                // The error is recorded against the connectivity hub source, and the bare throw
                // rethrows with the original stack trace so the caller still sees the failure.
                ItemProcessingContext.AddError(Source.ConnectivityHub, exp.Message, "");
                throw;
            }
        }
        /// <summary>
        /// Clear the crawl queue table of all items for this content
        /// </summary>
        /// <param name="jobData">job parameters</param>
        /// <param name="state">state of the folder crawl</param>
        /// <returns>cleaning crawl queue status</returns>
        protected override CrawlResult CleanupFolder(DestinationSyncDistributedJobData jobData, FolderState state)
        {
            DorbeRex.Search.DataAccess.ICrawlQueueService crawlQueueService =
                _dalServiceFactory.GetCrawlQueueService(_jobData.CacheDbConnectionItem.ConnectionString);
            
            // If no pass has stored a time for this content in this process, TryGetValue leaves
            // default(DateTime), which is DateTime.MinValue, and that value is what the delete
            // receives.
            _startCrawlTimes.TryGetValue(_jobData.ContentId, out var startCrawlTime);
            crawlQueueService.DeleteByContent(_jobData.ContentId,_jobData.Id,startCrawlTime);

            // The base cleanup runs only after the queue delete returns; an exception from the
            // delete skips it.
            return base.CleanupFolder(jobData, state);
        }

        private CrawlResult PerformIncrementalCrawl(CrawlItemState state, DateTime crawlStartPoint, int page)
        {
            _logger.Debug("Performing on demand incremental crawl for content: '" + _jobData.ContentSourceItem.Title +
                          ". Modified date: '" + crawlStartPoint.ToString() + "'");
            // Taken before the queue is read, so a change queued while this pass runs is later
            // than the next pass's start point and is picked up then.
            _startCrawlTime = DateTime.UtcNow;
            // Keyed by content id for CleanupFolder; a later pass for the same content overwrites
            // the value.
            _startCrawlTimes[_jobData.ContentId] = _startCrawlTime;
            // Obtained before the try block so the catch can mark the destination failed.
            DorbeRex.Search.DataAccess.IDestinationService destinationService =
    _dalServiceFactory.GetDestinationService();
            DorbeRex.Search.DataAccess.ICrawlQueueService crawlQueueService =
                _dalServiceFactory.GetCrawlQueueService(_jobData.CacheDbConnectionItem.ConnectionString);
            try
            {
                var crawlResult = new CrawlResult();

                List<QueuedItem> itemsToQueue = crawlQueueService.GetChangesByContent(_jobData.ContentId, crawlStartPoint);

                _logger.Info(string.Format("Received {0} changes for content {1} using modified date: '{2}'", itemsToQueue.Count, _jobData.ContentSourceItem.Title, crawlStartPoint.ToString()));

                // Filters the list in place before classification: it may empty it completely or
                // remove individual root containers.
                FilterQueuedItems(itemsToQueue);

                #region Repositories
                List<CrawlItemState> repositoriesCrawlItemState = new List<CrawlItemState>();
                // A repository is a folder row with no Id and no FolderSubId. A folder row with
                // exactly one of Id and FolderSubId set falls into neither this group nor the
                // folder group below.
                var repositories = itemsToQueue.Where(t => t.IsFolder && string.IsNullOrEmpty(t.Id) && string.IsNullOrEmpty(t.FolderSubId)).ToList();
                foreach (var repository in repositories)
                {
                    var itemCrawlItemState = BuildCrawlItemState(repository);
                    // Duplicates are matched on all four identifiers and the first occurrence
                    // wins, so its ModifiedDate and IsDeleted are the ones kept.
                    var alreadyExists = repositoriesCrawlItemState.Exists(t => t.Id == itemCrawlItemState.Id && t.SubId == itemCrawlItemState.SubId && t.FolderId == itemCrawlItemState.FolderId && t.FolderSubId == itemCrawlItemState.FolderSubId);
                    if (!alreadyExists)
                        repositoriesCrawlItemState.Add(itemCrawlItemState);
                }

                // Datastores changed since the start point are added after the queued
                // repositories, so a queued repository with the same four identifiers takes
                // precedence.
                foreach (CrawlItemState repositoryCrawItemState in GetModifiedRepositories(crawlStartPoint))
                {
                    var alreadyExists = repositoriesCrawlItemState.Exists(t => t.Id == repositoryCrawItemState.Id && t.SubId == repositoryCrawItemState.SubId && t.FolderId == repositoryCrawItemState.FolderId && t.FolderSubId == repositoryCrawItemState.FolderSubId);
                    if (!alreadyExists)
                        repositoriesCrawlItemState.Add(repositoryCrawItemState);
                }
                #endregion
                #region Folders
                List<CrawlItemState> foldersCrawlItemState = new List<CrawlItemState>();
                // Folders here need both an Id and a FolderSubId.
                var folders = itemsToQueue.Where(t => t.IsFolder && !string.IsNullOrEmpty(t.Id) && !string.IsNullOrEmpty(t.FolderSubId)).ToList();
                foreach (var folder in folders)
                {
                    var itemCrawlItemState = BuildCrawlItemState(folder);
                    var alreadyExists = foldersCrawlItemState.Exists(t => t.Id == itemCrawlItemState.Id && t.SubId == itemCrawlItemState.SubId && t.FolderId == itemCrawlItemState.FolderId && t.FolderSubId == itemCrawlItemState.FolderSubId);
                    if (!alreadyExists)
                        foldersCrawlItemState.Add(itemCrawlItemState);
                }

                // Reprocessing entries come after queued folders, so a queued folder with matching
                // identifiers keeps its own state and its empty FailedPage.
                foreach (CrawlItemState folderCrawlItemState in GetFoldersForReprocessing())
                {
                    var alreadyExists = foldersCrawlItemState.Exists(t => t.Id == folderCrawlItemState.Id && t.SubId == folderCrawlItemState.SubId && t.FolderId == folderCrawlItemState.FolderId && t.FolderSubId == folderCrawlItemState.FolderSubId);
                    if (!alreadyExists)
                        foldersCrawlItemState.Add(folderCrawlItemState);
                }
                #endregion
                #region Documents
                List<CrawlItemState> documentsCrawlItemState = new List<CrawlItemState>();
                // Every non-folder row counts as a document, whatever its identifiers.
                var documents = itemsToQueue.Where(t => !t.IsFolder).ToList();
                foreach (var document in documents)
                {
                    var itemCrawlItemState = BuildCrawlItemState(document);
                    var alreadyExists = documentsCrawlItemState.Exists(t => t.Id == itemCrawlItemState.Id && t.SubId == itemCrawlItemState.SubId && t.FolderId == itemCrawlItemState.FolderId && t.FolderSubId == itemCrawlItemState.FolderSubId);
                    if (!alreadyExists)
                        documentsCrawlItemState.Add(itemCrawlItemState);
                }
                #endregion


                var amendedItems = new List<CrawlItemState>();
                amendedItems.AddRange(repositoriesCrawlItemState);
                // Repositories go in whole, and a folder is left out when some repository has its
                // FolderId. Example: repository FolderId "A" plus folder FolderId "A"/FolderSubId
                // "x" keeps only the repository.
                amendedItems.AddRange(foldersCrawlItemState.Where(t => !repositoriesCrawlItemState.Select(d => d.FolderId).Contains(t.FolderId)));
                foreach (var item in documentsCrawlItemState)
                {
                    // A document under a collected repository (same FolderId) or a collected
                    // folder (same FolderId and FolderSubId) is skipped, even when that folder
                    // itself was left out in favour of its repository.
                    if (repositoriesCrawlItemState.Exists(t => t.FolderId == item.FolderId))
                        continue;
                    if (foldersCrawlItemState.Exists(t => t.FolderId == item.FolderId && t.FolderSubId == item.FolderSubId))
                        continue;
                    // At this stage duplicates are matched on UniqueHash against everything
                    // gathered so far, not on the four identifiers.
                    if (!amendedItems.Exists(t => t.UniqueHash == item.UniqueHash))
                        amendedItems.Add(item);
                }

                // Permanent change-log items pass the same container and hash checks last, so any
                // queued document with the same UniqueHash wins.
                foreach (ItemState item in GetPermanentChangeLogItems())
                {
                    if (repositoriesCrawlItemState.Exists(t => t.FolderId == item.FolderId))
                        continue;
                    if (foldersCrawlItemState.Exists(t => t.FolderId == item.FolderId && t.FolderSubId == item.FolderSubId))
                        continue;
                    if (!amendedItems.Exists(t => t.UniqueHash == item.UniqueHash))
                        amendedItems.Add(item);
                }

                crawlResult.Items.AddRange(amendedItems);
                // Reached only when every step above succeeded, so a failed pass leaves the
                // previous start point in state.
                state.LastUpdateTime = _startCrawlTime;
                return crawlResult;
            }
            catch (Exception exp)
            {
                ThreadAbortExceptionHandler.HandleException(exp);
                _logger.Error("Error doing a crawl: ", exp);
                // The destination is re-read from storage and saved with a Failed status and an
                // alert built from the exception message before the exception is rethrown.
                var destination = destinationService.Get(_jobData.DestinationItem.Id);
                destination.LastSyncStatus = JobStatus.Failed.ToString();
                destination.Alerts = "Sync Failed" + exp.Message;
                destinationService.Save(destination);
                throw;
            }
        }

        /// <summary>
        /// Edits the caller's list in place. Empty input returns before any datastore lookup. If
        /// the connection has no datastores, every queued row is discarded, documents included.
        /// Otherwise only folder rows without a FolderSubId are checked, and each survives only if
        /// an active datastore's SourceId equals its FolderId.
        /// </summary>
        private void FilterQueuedItems(List<QueuedItem> itemsToQueue)
        {
            if (itemsToQueue.Count == 0)
                return;

            DorbeRex.Search.DataAccess.IMailboxService mailboxService =
                _dalServiceFactory.GetDatastoreService();
            var datastores = mailboxService.GetMailboxesByConnectionId(_jobData.ConnectionItem.Id);

            if (!datastores.Any())
            {
                itemsToQueue.Clear();
                _logger.Info("No datastore found. Return");
                return;
            }


            var foldersToRemove = itemsToQueue.Where(i => i.IsFolder && string.IsNullOrEmpty(i.FolderSubId));
            // ToList snapshots the lazy query so that removing from itemsToQueue inside the loop
            // doesn't break the enumeration.
            foreach (QueuedItem folder in foldersToRemove.ToList())
            {
                if (!datastores.Any(x => x.SourceId == folder.FolderId && x.IsActive))
                {
                    _logger.Info("Root container: " + folder.FolderId + " was marked for crawl, but the datastore associated to thsi folder is not active or present under Datastores. To add/delete items under a datastore please use the DataStore page and Datastore load job.");
                    itemsToQueue.Remove(folder);
                }
            }
        }

        /// <summary>
        /// Flattens every list in PermanentChangeLogItems into ItemStates. Both hashes are computed
        /// here from the four stored identifiers, with false as the last unique-hash argument. The
        /// stored error count carries over as RetryCount.
        /// </summary>
        private IEnumerable<ItemState> GetPermanentChangeLogItems()
        {
            // Include permanent items
            var permanentItems = new List<ItemState>();
            foreach (var item in _jobData.PermanentChangeLogItems.Values)
            {
                foreach (var crawlItem in item)
                {
                    permanentItems.Add(new ItemState
                    {
                        Id = crawlItem.id,
                        SubId = crawlItem.subid,
                        FolderId = crawlItem.folderid,
                        FolderSubId = crawlItem.foldersubid,
                        UniqueHash = CommonFunctions.CalculateUniqueHash(crawlItem.id, crawlItem.subid, crawlItem.folderid, crawlItem.foldersubid, false),
                        FolderHash = CommonFunctions.CalculateFolderHash(crawlItem.folderid, crawlItem.foldersubid),
                        Extension = "spw",
                        DestinationId = _jobData.DestinationItem.Id,
                        RetryCount = crawlItem.errorCount
                    });
                }
            }

            return permanentItems;
        }

        /// <summary>
        /// Builds one FolderState for each datastore on this connection that changed since
        /// crawlStartPoint. Each is identified only by FolderId = SourceId, with the other
        /// identifiers set to empty strings. An inactive datastore is still returned, marked
        /// deleted with HardDelete set, rather than omitted.
        /// </summary>
        private IEnumerable<CrawlItemState> GetModifiedRepositories(DateTime crawlStartPoint)
        {
            var repositories = new List<FolderState>();

            DorbeRex.Search.DataAccess.IMailboxService mailboxService =
                _dalServiceFactory.GetDatastoreService();
            var datastores = mailboxService.GeChangesByConnectionId(_jobData.ConnectionItem.Id, crawlStartPoint);

            _logger.Info(string.Format("GetModifiedRepositories: received {0} datastores to reprocess",
                datastores.Count));
            // Include modified repositories and let sync to find changed folders/items
            foreach (var datastoreItem in datastores)
            {
                _logger.Info(string.Format(
                    "GetModifiedRepositories: Marking datastore with id: {0} for reprocessing. Datastore is active: {1}",
                    datastoreItem.SourceId, datastoreItem.IsActive));

                var repositoryItem = new FolderState
                {
                    Id = string.Empty,
                    SubId = string.Empty,
                    FolderId = datastoreItem.SourceId,
                    FolderSubId = string.Empty,
                    UniqueHash = CommonFunctions.CalculateUniqueHash(string.Empty, string.Empty, datastoreItem.SourceId, string.Empty, true),
                    FolderHash = CommonFunctions.CalculateFolderHash(datastoreItem.SourceId, string.Empty),
                    DestinationId = _jobData.DestinationItem.Id,
                    LastUpdateTime = datastoreItem.ModifiedAt,
                    IsDeleted = !datastoreItem.IsActive,
                    HardDelete = !datastoreItem.IsActive,
                    FailedPage = SyncToken.Empty
                };
                repositories.Add(repositoryItem);
            }

            return repositories;
        }

        /// <summary>
        /// Returns the folders the distributed-job store holds for this destination and content,
        /// rebuilt with their stored hashes, LastUpdateDate and FailedPage, so the page the log
        /// reports as the restart point travels with the folder.
        /// </summary>
        private IEnumerable<CrawlItemState> GetFoldersForReprocessing()
        {
            var folders = new List<FolderState>();

            DorbeRex.Search.DataAccess.IDistributedJobService distributedJobService =
                _dalServiceFactory.GetDistributedJobService(_jobData.CacheDbConnectionItem.ConnectionString);
            var foldersToReprocess = distributedJobService.GetFoldersToReprocess(_jobData.DestinationId, _jobData.ContentId);

            _logger.Info(string.Format("GetFoldersForReprocessing: received {0} folders to reprocess",
                foldersToReprocess.Count));
            // Include folders which had crawl errors
            foreach (var crawledItem in foldersToReprocess)
            {
                _logger.Info(
                    string.Format(
                        "GetFoldersForReprocessing: Marking folder with foldersubid: {0} and folderid: {1} and Folderhash: {2} for full crawl. Start full crawl on page: {3}",
                        crawledItem.SourceSubId, crawledItem.SourceId, crawledItem.FolderHash, crawledItem.FailedPage));

                var folderItem = new FolderState
                {
                    Id = crawledItem.SourceId,
                    SubId = crawledItem.SourceSubId,
                    FolderId = crawledItem.SourceFolderId,
                    FolderSubId = crawledItem.SourceFolderSubId,
                    UniqueHash = crawledItem.UniqueHash,
                    FolderHash = crawledItem.FolderHash,
                    DestinationId = _jobData.DestinationId,
                    LastUpdateTime = crawledItem.LastUpdateDate,
                    FailedPage = crawledItem.FailedPage
                };
                folders.Add(folderItem);
            }

            return folders;
        }

        private CrawlItemState BuildCrawlItemState(QueuedItem queuedItem)
        {
            // Folder rows become FolderStates, which also run a cache lookup for Existing; all
            // other rows become ItemStates.
            return queuedItem.IsFolder ? BuildFolderState(queuedItem) : BuildItemState(queuedItem);
        }
        private CrawlItemState BuildItemState(QueuedItem queuedItem)
        {
            _logger
                .Info(
                    string.Format(
                        "AddFileToQueue Marking item with id: {0}, subid: {1}, foldersubid: {2} and folderid: {3} for full crawl. ItemHash: {4}, Folderhash: {5}, is deleted: {6}",
                        queuedItem.Id, queuedItem.SubId, queuedItem.FolderSubId, queuedItem.FolderId,
                        queuedItem.UniqueHash, queuedItem.FolderHash, queuedItem.IsDeleted));

            // Queued documents start with a RetryCount of 0, while permanent change-log items
            // carry their stored error count.
            return new ItemState
            {
                Id = queuedItem.Id,
                SubId = queuedItem.SubId,
                FolderId = queuedItem.FolderId,
                FolderSubId = queuedItem.FolderSubId,
                UniqueHash = queuedItem.UniqueHash,
                FolderHash = queuedItem.FolderHash,
                Extension = "spw",
                DestinationId = _jobData.DestinationItem.Id,
                RetryCount = 0,
                LastUpdateTime = queuedItem.ModifiedDate,
                IsDeleted = queuedItem.IsDeleted,
            };
        }
        private CrawlItemState BuildFolderState(QueuedItem queuedItem)
        {
            FolderState folder = new FolderState
            {
                Id = queuedItem.Id,
                SubId = queuedItem.SubId,
                FolderId = queuedItem.FolderId,
                FolderSubId = queuedItem.FolderSubId,
                UniqueHash = queuedItem.UniqueHash,
                FolderHash = queuedItem.FolderHash,
                DestinationId = _jobData.DestinationItem.Id,
                LastUpdateTime = queuedItem.ModifiedDate,
                IsDeleted = queuedItem.IsDeleted,
                HardDelete = queuedItem.IsDeleted,
                FailedPage = SyncToken.Empty
            };

            // One cache lookup per queued folder. ProcessFolder reads Existing from its state to
            // choose between the folder's LastUpdateTime and the content's crawl start date.
            folder.Existing = WasFolderCrawledBefore(queuedItem.UniqueHash, queuedItem.FolderHash);
            _logger.Info(
                    string.Format(
                        "AddFolderToQueue Marking folder with foldersubid: {0} and folderid: {1} for full crawl. Folderhash: {2}, is new: {3}, is deleted: {4}",
                        queuedItem.FolderSubId, queuedItem.FolderId,
                        queuedItem.FolderHash, !folder.Existing, queuedItem.IsDeleted));

            return folder;
        }

        /// <summary>
        /// Looks the folder up by destination, content, folder hash and unique hash; any row found
        /// counts as crawled before.
        /// </summary>
        private bool WasFolderCrawledBefore(string uniqueHash, string folderHash)
        {
            DorbeRex.Search.DataAccess.IItemService itemService =
                _dalServiceFactory.GetItemService(_jobData.CacheDbConnectionItem);
            var crawldItem = itemService.GetFolder(_jobData.DestinationId, _jobData.ContentId, folderHash, uniqueHash);
            return crawldItem != null;
        }
    }
}
