namespace RallaRen.Search.JobFramework.CrawlJobs
{
    using DorbeRex.Search.DataAccess;
    using DorbeRex.Search.DataAccess.DbImpl;
    using DorbeRex.Search.Logging;
    using DorbeRex.Search.Common;
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Linq;
    using DorbeRex.Toolkit.Common;
    using DorbeRex.Search.Service.Interfaces.V4;
    using SyncTokenUtils = DorbeRex.Search.Service.Interfaces.SyncTokenUtils;

    /// <summary>
    /// Extracts entries based on a push model. Instead of a traversal crawl all available items are placed on a queue and this queue is consumed by this Work item.
    /// Each content is handled by a different Work item. The CrawlQueueService plugin is installed and uses a set of DorbeRex tables in a cache database to track
    /// which items need crawling.
    /// </summary>
    public class PushIncrementalCrawlProcessor : FolderProcessorBase
    {
        // logger object
        private static readonly ILogger _logger = LogManager.GetLogger(typeof(PushIncrementalCrawlProcessor));
        // Start times per content: CleanupFolder runs on another instance than the pass that took
        // the time, and another content's run must not overwrite it.
        private static readonly ConcurrentDictionary<int, DateTime> _startCrawlTimes = new ConcurrentDictionary<int, DateTime>();
        private DateTime _startCrawlTime;

        public PushIncrementalCrawlProcessor(CrawlJobData jobData) : base(jobData) { }

        protected override CrawlResult ProcessFolder(FolderState state)
        {
            try
            {
                    // A folder that was crawled before resumes from its last update time. A new
                    // folder falls back to the content source's configured crawl start date.
                    return PerformIncrementalCrawl(state, state.Existing ? state.LastUpdateTime : this._jobData.ContentSourceItem.CrawlStartDate, SyncTokenUtils.SyncTokenToPageNumber(state.PageToken));
            }
            catch (Exception ex)
            {
                ItemProcessingContext.AddError(Source.Connector, ex.Message, "");
                // The error is recorded on the processing context and then rethrown, so the caller
                // still sees the failure.
                throw;
            }
        }

        protected override CrawlResult CleanupFolder(CrawlJobData jobData, FolderState state)
        {
            var _crawlQueueService = _dalServiceFactory.GetCrawlQueueService(_jobData.CacheDbConnectionItem.ConnectionString);
            // Only queue entries for this content and job up to the start time of the last crawl
            // are removed. Entries written while the crawl ran stay queued.
            _startCrawlTimes.TryGetValue(_jobData.ContentId, out var startCrawlTime);
            _crawlQueueService.DeleteByContent(_jobData.ContentId, _jobData.Id, startCrawlTime);
            return base.CleanupFolder(jobData, state);
        }

        /// <summary>
        /// Crawl based on push model. Data is read from a cache managed by a plugin from a database
        /// defined at the source side
        /// </summary>
        /// <param name="state"></param>
        /// <param name="crawlStartPoint"></param>
        /// <param name="page"></param>
        private CrawlResult PerformIncrementalCrawl(CrawlItemState state, DateTime crawlStartPoint, int page)
        {
            _logger.Debug("Performing on demand incremental crawl for content: '" + _jobData.ContentSourceItem.Title + ". Modified date: '" + crawlStartPoint.ToString() + "'");
            // This is set before the queue is read and later used both as the folder's new
            // LastUpdateTime and as the cut-off in CleanupFolder. Changes queued after this moment
            // are kept for the next run instead of being deleted unread. The value is kept per
            // content, so the cleanup of this content reads it.
            _startCrawlTime = DateTime.UtcNow;
            _startCrawlTimes[_jobData.ContentId] = _startCrawlTime;
            IDestinationService _destinationService = _dalServiceFactory.GetDestinationService();
            ICrawlQueueService _crawlQueueService = _dalServiceFactory.GetCrawlQueueService(_jobData.CacheDbConnectionItem.ConnectionString);

            try
            {
                var crawlResult = new CrawlResult();
                var itemsToQueue = _crawlQueueService.GetChangesByContent(_jobData.ContentId, crawlStartPoint);

                _logger.Info(string.Format("Received {0} changes for content {1} using modified date: '{2}'", itemsToQueue.Count, _jobData.ContentSourceItem.Title, crawlStartPoint.ToString()));

                // Filtering happens before the lists are split, so queued entries for inactive
                // stores never reach any of the collections below.
                FilterQueuedItems(itemsToQueue);

                var dataStoresCrawlItemState = new List<CrawlItemState>();

                //Get the Mailbox\datastore Items.
                var queueItems = itemsToQueue.Where(t => t.IsFolder && string.IsNullOrEmpty(t.Id) && string.IsNullOrEmpty(t.FolderSubId)).ToList();
                foreach (var queueItem in queueItems)
                {
                    var itemCrawlItemState = BuildCrawlItemState(queueItem);
                    bool exists = dataStoresCrawlItemState.Exists(t => t.Id == itemCrawlItemState.Id && t.SubId == itemCrawlItemState.SubId && t.FolderId == itemCrawlItemState.FolderId && t.FolderSubId == itemCrawlItemState.FolderSubId);

                    if (!exists)
                        dataStoresCrawlItemState.Add(itemCrawlItemState);
                }

                // Data stores changed at source since the start point are merged in. An inactive
                // store becomes a hard-delete entry, not a re-crawl.
                foreach (var repoCrawlItemState in GetModifiedRepositories(crawlStartPoint))
                {
                    bool exists = dataStoresCrawlItemState.Exists(t => t.Id == repoCrawlItemState.Id && t.SubId == repoCrawlItemState.SubId && t.FolderId == repoCrawlItemState.FolderId && t.FolderSubId == repoCrawlItemState.FolderSubId);

                    if (!exists)
                        dataStoresCrawlItemState.Add(repoCrawlItemState);
                }

                //Get the folders
                var folderCrawlItemState = new List<CrawlItemState>();
                // A folder entry needs both Id and FolderSubId. A folder entry with only one of
                // them set matches neither this filter nor the data store filter, so it is
                // dropped.
                var folderQueueItems = itemsToQueue.Where(t => t.IsFolder && !string.IsNullOrEmpty(t.Id) && !string.IsNullOrEmpty(t.FolderSubId)).ToList();

                foreach (var queueItem in folderQueueItems)
                {
                    var itemCrawlItemState = BuildCrawlItemState(queueItem);
                    bool exists = folderCrawlItemState.Exists(t => t.Id == itemCrawlItemState.Id && t.SubId == itemCrawlItemState.SubId && t.FolderId == itemCrawlItemState.FolderId && t.FolderSubId == itemCrawlItemState.FolderSubId);
                    if (!exists)
                        folderCrawlItemState.Add(itemCrawlItemState);
                }

                // Folders left unfinished by an earlier run are added. They carry their
                // FailedPage, so the crawl resumes from there.
                foreach (var folderState in GetFoldersForReprocessing())
                {
                    bool exists = folderCrawlItemState.Exists(t => t.Id == folderState.Id && t.SubId == folderState.SubId && t.FolderId == folderState.FolderId && t.FolderSubId == folderState.FolderSubId);

                    if (!exists)
                        folderCrawlItemState.Add(folderState);
                }

                //Get any child items
                var itemsCrawlItemState = new List<CrawlItemState>();
                var crawlItems = itemsToQueue.Where(t => !t.IsFolder).ToList();
                foreach (var queueItem in crawlItems)
                {
                    var itemCrawlItemState = BuildCrawlItemState(queueItem);
                    bool exists = itemsCrawlItemState.Exists(t => t.Id == itemCrawlItemState.Id && t.SubId == itemCrawlItemState.SubId && t.FolderId == itemCrawlItemState.FolderId && t.FolderSubId == itemCrawlItemState.FolderSubId);

                    if (!exists)
                        itemsCrawlItemState.Add(itemCrawlItemState);
                }

                //DORBEREX-3057: Don't include any child item if their parent is in datastores\mailbox or folder collections.
                var crawlItemState = new List<CrawlItemState>();
                crawlItemState.AddRange(dataStoresCrawlItemState);
                // Queued folders whose FolderId matches any data store already in the list are
                // dropped, because the data store entry covers them. The match is on FolderId
                // alone, so every folder under that store is skipped whatever its FolderSubId.
                crawlItemState.AddRange(folderCrawlItemState.Where(t => !dataStoresCrawlItemState.Select(d => d.FolderId).ToList().Contains(t.FolderId)));

                //NOTE: The nested for loops are last because we want to stop this process when we find a parent item.
                //Loop through the child items, and check to see when a parent item exists in the mailbox\datastore or folder collection
                //if we find a parent item, we exit the process and don't add it to the crawlItemState collection.
                foreach (var item in itemsCrawlItemState)
                {
                    // A child whose FolderId matches a queued data store is skipped, since
                    // re-indexing the data store already covers it.
                    bool exists = dataStoresCrawlItemState.Exists(t => t.FolderId == item.FolderId);
                    if (exists)
                        continue;

                    // A child is skipped when a queued folder has the same FolderId and
                    // FolderSubId, because that folder's crawl picks it up.
                    bool exists1 = folderCrawlItemState.Exists(t => t.FolderId == item.FolderId && t.FolderSubId == item.FolderSubId);
                    if (exists1)
                        continue;

                    // Children are de-duplicated by UniqueHash against everything added so far,
                    // including data stores and folders.
                    bool exists2 = crawlItemState.Exists(t => t.UniqueHash == item.UniqueHash);
                    if (!exists2)
                        crawlItemState.Add(item);
                }

                // Earlier failures pass through the same parent checks as queued children. They
                // are added last, so a queued child with the same UniqueHash wins, keeping its
                // queue data and its RetryCount of 0.
                foreach (ItemState item in GetPermanentChangeLogItems())
                {
                    bool exists = dataStoresCrawlItemState.Exists(t => t.FolderId == item.FolderId);
                    if (exists)
                        continue;
                    bool exists1 = folderCrawlItemState.Exists(t => t.FolderId == item.FolderId && t.FolderSubId == item.FolderSubId);
                    if (exists1)
                        continue;
                    bool exists2 = crawlItemState.Exists(t => t.UniqueHash == item.UniqueHash);
                    if (!exists2)
                        crawlItemState.Add(item);
                }

                crawlResult.Items.AddRange(crawlItemState);
                // The next run asks for changes from this start time onward, not from the end
                // time, so anything changed during this run is fetched again.
                state.LastUpdateTime = _startCrawlTime;

                return crawlResult;
            }
            catch (Exception ex)
            {
                //Interrupting the thread during the crawl.
                ThreadAbortExceptionHandler.HandleException(ex);

                _logger.Error("Error doing a crawl: ", ex);
                //Get the job object from the DB and set the status and Error properties.
                var destinationItem = _destinationService.Get(_jobData.DestinationItem.Id);
                //Set the status as Failed.
                destinationItem.LastSyncStatus = Enum.GetName(typeof(JobStatus), JobStatus.Failed);
                // The message is joined straight onto the prefix with no separator.
                destinationItem.Alerts = "Sync Failed" + ex.Message;
                //save it.
                _destinationService.Save(destinationItem);

                // The exception is rethrown after the destination is marked failed, so the
                // caller's error handling still runs.
                throw;
            }
        }

        private void FilterQueuedItems(List<QueuedItem> itemsToQueue)
        {
            // An empty queue returns early so the data store service is not called.
            if (itemsToQueue.Count == 0)
                return;
            // If datastore is removed\deleted from the DorbeRex Datastores page, we need to not include any files marked for crawl under that datasource.
            var dataStoreService = _dalServiceFactory.GetDatastoreService();
            var mailboxesFromWebService = dataStoreService.GetMailboxesByConnectionId(_jobData.ConnectionItem.Id);

            // If the connection has no data stores at all, the whole queue is cleared, including
            // items and folders, and the crawl result ends up with only data store changes and
            // earlier failures.
            if (!mailboxesFromWebService.Any())
            {
                itemsToQueue.Clear();
                _logger.Info($"No datastore found. Return");
                return;
            }

            // This query checks IsFolder and FolderSubId only, so queued subfolders with an empty
            // FolderSubId are also checked as if they were root containers.
            var dataStoresCrawlItemState = itemsToQueue.Where(i => i.IsFolder && string.IsNullOrEmpty(i.FolderSubId));
            // The query is copied with ToList because the loop removes entries from the same list
            // it filters.
            foreach (var folder in dataStoresCrawlItemState.ToList())
            {
                // A root container stays queued only if a data store with the same SourceId exists
                // and is active.
                bool exists = mailboxesFromWebService.Any(x => x.SourceId == folder.FolderId && x.IsActive);
                if (!exists)
                {
                    _logger.Info($"Root container: {folder.FolderId} was marked for crawl, but the datastore associated to thsi folder is not active" +
                        $" or present under Datastores. To add/delete items under a datastore please use the DataStore page and Datastore load job.");
                    itemsToQueue.Remove(folder);
                }
            }
        }

        /// <summary>
        /// GetPermanentChangeLogItems returns a list of items which were not crawled during the previous crawl.
        /// </summary>
        private IEnumerable<ItemState> GetPermanentChangeLogItems()
        {
            var states = new List<ItemState>();

            foreach (var item in this._jobData.PermanentChangeLogItems.Values.SelectMany((i => i)))
            {
                // The final argument is false for items. Data store entries pass true for the same
                // hash function.
                var UniqueHash = CommonFunctions.CalculateUniqueHash(item.id, item.subid, item.folderid, item.foldersubid, false);

                states.Add(new ItemState
                {
                    Id = item.id,
                    SubId = item.subid,
                    FolderId = item.folderid,
                    FolderSubId = item.foldersubid,
                    UniqueHash = UniqueHash,
                    FolderHash = CommonFunctions.CalculateFolderHash(item.folderid, item.foldersubid),
                    Extension = "spw",
                    DestinationId = this._jobData.DestinationItem.Id,
                    RetryCount = item.errorCount
                });
            }

            return states;
        }

        private IEnumerable<CrawlItemState> GetModifiedRepositories(DateTime crawlStartPoint)
        {
            var repos = new List<FolderState>();

            var datastoreService = _dalServiceFactory.GetDatastoreService();

            var modifiedAtRepos = datastoreService.GeChangesByConnectionId(_jobData.ConnectionItem.Id, crawlStartPoint);
            _logger.Info(string.Format("GetModifiedRepositories: received {0} datastores to reprocess", modifiedAtRepos.Count));

            foreach (var modifiedRepo in modifiedAtRepos)
            {
                _logger.Info(string.Format("GetModifiedRepositories: Marking datastore with id: {0} for reprocessing. Datastore is active: {1}", modifiedRepo.SourceId, modifiedRepo.IsActive));
                var folderState = new FolderState()
                {
                    Id = string.Empty,
                    SubId = string.Empty,
                    FolderId = modifiedRepo.SourceId,
                    FolderSubId = string.Empty,
                    UniqueHash = CommonFunctions.CalculateUniqueHash(string.Empty, string.Empty, modifiedRepo.SourceId, string.Empty, true),
                    FolderHash = CommonFunctions.CalculateFolderHash(modifiedRepo.SourceId, string.Empty),
                    DestinationId = _jobData.DestinationItem.Id,
                    LastUpdateTime = modifiedRepo.ModifiedAt,
                    IsDeleted = !modifiedRepo.IsActive,
                    HardDelete = !modifiedRepo.IsActive,
                    FailedPage = SyncToken.Empty
                };

                repos.Add(folderState);
            }

            return repos;
        }

        /// <summary>
        /// GetFoldersForReprocessing returns a list of items which were previously discovered but not crawled. The system will restart the crawl for these items.
        /// </summary>
        private IEnumerable<CrawlItemState> GetFoldersForReprocessing()
        {
            var repos = new List<FolderState>();

            ICrawlJobService _crawlJob = _dalServiceFactory.GetCrawlJobService(_jobData.CacheDbConnectionItem.ConnectionString);
            var folders = _crawlJob.GetFoldersToReprocess(_jobData.DestinationId, _jobData.ContentId);
            _logger.Info(string.Format("GetFoldersForReprocessing: received {0} folders to reprocess", folders.Count));

            foreach (var folder in folders)
            {
                _logger.Info(string.Format("GetFoldersForReprocessing: Marking folder with foldersubid: {0} and folderid: {1} and Folderhash: {2} for full crawl. Start full crawl on page: {3}", folder.SourceSubId, folder.SourceId, folder.FolderHash, folder.FailedPage));
                repos.Add(new FolderState
                {
                    Id = folder.SourceId,
                    SubId = folder.SourceSubId,
                    FolderId = folder.SourceFolderId,
                    FolderSubId = folder.SourceFolderSubId,
                    UniqueHash = folder.UniqueHash,
                    FolderHash = folder.FolderHash,
                    DestinationId = _jobData.DestinationId,
                    LastUpdateTime = folder.LastUpdateDate,
                    FailedPage = folder.FailedPage         
                });
            }

            return repos;
        }

        private CrawlItemState BuildCrawlItemState(QueuedItem queuedItem)
        {
            return queuedItem.IsFolder ? BuildFolderState(queuedItem) : BuildItemState(queuedItem);
        }

        private CrawlItemState BuildItemState(QueuedItem queuedItem)
        {
            _logger.Info(string.Format("AddFileToQueue Marking item with id: {0}, subid: {1}, foldersubid: {2} and folderid: {3} for full crawl. ItemHash: {4}, Folderhash: {5}," +
                " is deleted: {6}", queuedItem.Id, queuedItem.SubId, queuedItem.FolderSubId, queuedItem.FolderId, queuedItem.UniqueHash, queuedItem.FolderHash, queuedItem.IsDeleted));
            return new ItemState()
            {
                Id = queuedItem.Id,
                SubId = queuedItem.SubId,
                FolderId = queuedItem.FolderId,
                FolderSubId = queuedItem.FolderSubId,
                UniqueHash = queuedItem.UniqueHash,
                FolderHash = queuedItem.FolderHash,
                Extension = "spw", // Not used
                DestinationId = _jobData.DestinationItem.Id,
                RetryCount = 0,
                LastUpdateTime = queuedItem.ModifiedDate,
                IsDeleted = queuedItem.IsDeleted
            };
        }

        private CrawlItemState BuildFolderState(QueuedItem queuedItem)
        {
            var state = new FolderState()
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

            // Existing decides the crawl start in ProcessFolder. A folder found in the item cache
            // for this destination and content resumes from its last update time, and one not
            // found starts from the content source's crawl start date.
            state.Existing = WasFolderCrawledBefore(queuedItem.UniqueHash, queuedItem.FolderHash);

            _logger.Info(string.Format("AddFolderToQueue Marking folder with foldersubid: {0} and folderid: {1} for full crawl. Folderhash: {2}, is new: {3}, is deleted: {4}", queuedItem.FolderSubId, queuedItem.FolderId, queuedItem.FolderHash, !state.Existing, queuedItem.IsDeleted));

            return state;
        }

        private bool WasFolderCrawledBefore(string uniqueHash, string folderHash)
        {
            IItemService _mailboxItemService = _dalServiceFactory.GetItemService(_jobData.CacheDbConnectionItem);
            CrawledItem folderState = _mailboxItemService.GetFolder(_jobData.DestinationId, _jobData.ContentId, folderHash, uniqueHash);

            // The folder counts as crawled before whenever the cache returns any record for this
            // hash pair.
            return folderState != null;
        }
    }
}
