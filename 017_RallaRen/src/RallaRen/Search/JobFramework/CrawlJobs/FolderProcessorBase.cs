/*
 * Handles one folder job item of a crawl. It decodes the folder state from the job item and fills
 * in the URL and retry paging. It then either asks the subclass's ProcessFolder for the folder's
 * children or, for a cleanup request, pages through folders and items the crawl did not touch and
 * marks them deleted. Child states are deduplicated by unique hash and wrapped as new
 * CrawlJobItems, while the job item itself is rewritten in place with the folder's new serialized
 * state and paging flag. The cleanup cursor is kept as JSON in the folder state's
 * NextEnumerationSyncToken, so successive calls move from folders to items to the final removal
 * step.
 */
using DorbeRex.Search.DataAccess;
using DorbeRex.Search.DataAccess.DbImpl;
using DorbeRex.Search.Logging;
using DorbeRex.Toolkit.Common;
using DorbeRex.Toolkit.Common.Crawl;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using DorbeRex.Search.Common;
using DorbeRex.Search.Common.Crawl;
using DorbeRex.Search.Service.Interfaces.V4;
using Newtonsoft.Json;

namespace RallaRen.Search.JobFramework.CrawlJobs
{
    /// <summary>
    /// Subclasses supply only ProcessFolder; Process drives every call, and CleanupFolder can be
    /// overridden to change how a cleanup request is handled.
    /// </summary>
    public abstract class FolderProcessorBase : IItemProcessor
    {
        private static readonly ILogger _logger = LogManager.GetLogger(typeof(FolderProcessorBase));

        /// <summary>
        /// Cursor for the cleanup pass, serialized as JSON into the folder state's
        /// NextEnumerationSyncToken between calls. Each Returned flag marks a phase as finished,
        /// and each hash holds the unique hash of the last row of the previous full page, which the
        /// next query receives as its start point.
        /// </summary>
        private class CleanupEnumerationSyncToken
        {
            public bool FoldersReturned { get; set; }
            public string FolderUniqueHash { get; set; }
            public bool ItemsReturned { get; set; }
            public string ItemsUniqueHash { get; set; }
        }

        /// <summary>
        /// Output of one folder pass. Process turns Items into child job items, stores
        /// CurrentFolderNewState in the job item when it is not null (otherwise the input state),
        /// and copies HasMorePages onto the job item and onto every child item.
        /// </summary>
        protected class CrawlResult
        {
            public CrawlResult()
            {
                Items = new List<CrawlItemState>();
            }

            public List<CrawlItemState> Items { get; set; }
            public FolderState CurrentFolderNewState { get; set; }
            public bool HasMorePages { get; set; }
        }

        protected readonly IDalServiceFactory _dalServiceFactory;
        protected readonly IIndexableCrawlSource _crawlSource;
        protected readonly IDestination _destination;

        protected readonly CrawlJobData _jobData;
        protected readonly int _jobHistoryId;

        /// <summary>
        /// Reads one page of the folder's children. If it throws during a non-delta incremental
        /// crawl, Process records the folder in FailureIndependentItems before rethrowing.
        /// </summary>
        protected abstract CrawlResult ProcessFolder(FolderState state);

        /// <summary>
        /// Set only in Process when ProcessFolder throws during a non-delta incremental crawl. It
        /// is not reset in this class, so once set it is appended to the list of every later
        /// successful Process call on the same instance.
        /// </summary>
        public List<CrawlJobItem> FailureIndependentItems { get; set; }

        /// <summary>
        /// Copies the job data's services and ids into fields; the job history id is the job data's
        /// Id.
        /// </summary>
        protected FolderProcessorBase(CrawlJobData jobData)
        {
            _logger.Debug("Constructor started.");

            _jobData = jobData;
            _jobHistoryId = jobData.Id;
            _dalServiceFactory = jobData.DalFactory;
            _crawlSource = jobData.CrawlSource;
            _destination = jobData.Destination;
            _logger.Debug("Constructor finished.");
        }

        /// <summary>
        /// Expands one folder job item into child job items and updates jobItem.Data in place, so
        /// the caller must persist jobItem after the call to keep the new folder state and cursor.
        /// </summary>
        public List<CrawlJobItem> Process(CrawlJobItem jobItem)
        {
            _logger.Debug("Process method started for state '{0}'.", jobItem.Data);

            if (!jobItem.IsFolder)
                throw new ArgumentException("The processor does not support objects which are not folders", nameof(jobItem));

            // Empty data yields the root folder state; any stored state that is not a FolderState
            // makes this cast throw.
            var folderState = (FolderState)DeserializeItemState(jobItem.Data);

            // On an incremental retry of a failed page, the last full crawl id and the enumeration
            // token stored on the job item take precedence over those in the serialized state.
            if (_jobData.IsIncremental && jobItem.FailedPage.HasValue)
            {
                folderState.LastFullCrawlJobHistoryId = jobItem.LastFullCrawlJobHistoryId;
                folderState.NextEnumerationSyncToken = jobItem.NextEnumerationSyncToken;
            }

            // The root folder always has an empty URL; other folders get a built URL only when
            // their stored state has none, so a URL already present is kept.
            if (jobItem.IsRootItem)
            {
                folderState.Url = "";
            }
            else
            {
                if(string.IsNullOrEmpty(folderState.Url))
                {
                    var url = new CrawlUrlBuilder
                    {
                        ContentId = _jobData.ContentSourceItem.Id,
                        ContentType = _jobData.ContentSourceItem.ContentType,
                        Extension = "folder",
                        FolderId = folderState.FolderId,
                        FolderSubId = folderState.FolderSubId,
                        Id = folderState.Id,
                        Site = "default",
                        SubId = folderState.SubId,
                        Type = "target"
                    };

                    folderState.Url = url.ToString(false,false);
                }
            }


            // During a non-delta incremental crawl, a folder whose page failed earlier is
            // recrawled fully from that page token, using the job item's last update time.
            // ChangedToFullCrawl blocks this once the folder has already been switched, which the
            // child loop below sets for folders produced by such a retry.
            if (!_jobData.UseDeltaForIncremental && _jobData.IsIncremental && jobItem.FailedPage.HasValue && !folderState.ChangedToFullCrawl)
            {
                _logger.Warn($"Doing full crawl of folder {folderState.Id} from page with token '{jobItem.FailedPage}', because it failed during the last full crawl.");
                folderState.PageToken = jobItem.FailedPage.Value;
                folderState.LastUpdateTime = jobItem.LastUpdate;
            }

            try
            {
                CrawlResult crawlResult = null;
                

                // Cleanup requests skip the connector entirely and go through CleanupFolder
                // instead.
                if (!jobItem.IsCleanupRequest)
                {
                    try
                    {
                        crawlResult = ProcessFolder(folderState);
                    }
                    catch
                    {
                        // If processing failed while doing an incremental crawl, no fallback will be used.
                        // Instead a record for the folder is stored which will be used to continue during the next incremental crawl
                        if (!_jobData.UseDeltaForIncremental && _jobData.IsIncremental)
                        {
                            // Minimal copy of the folder's identity and last full crawl id, so
                            // that a later incremental crawl can continue from this folder.
                            var failureIndependentDataState = new ExistingFoldersState
                            {
                                DestinationId = folderState.DestinationId,
                                FolderHash = folderState.FolderHash,
                                FolderId = folderState.FolderId,
                                FolderSubId = folderState.FolderSubId,
                                Id = folderState.Id,
                                SubId = folderState.SubId,
                                UniqueHash = folderState.UniqueHash,
                                LastFullCrawlJobHistoryId = folderState.LastFullCrawlJobHistoryId
                            };

                            var failureIndependentDataItem = new CrawlJobItem
                            {
                                Data = failureIndependentDataState.Serialize(),
                                IsFolder = true,
                                JobHistoryId = jobItem.JobHistoryId,
                                TargetId = jobItem.TargetId,
                                UniqueHash = jobItem.UniqueHash,
                                LastFullCrawlJobHistoryId = folderState.LastFullCrawlJobHistoryId
                            };

                            FailureIndependentItems = new List<CrawlJobItem>
                            {
                                failureIndependentDataItem
                            };
                        }

                        // Rethrows after the record is kept; the outer catch then saves the folder
                        // state with a fresh timestamp into the job item.
                        throw;
                    }
                }
                else
                {
                    crawlResult = CleanupFolder(_jobData, folderState);
                }

                _logger.Trace("Current folder new state (from crawl result): '{0}'.", crawlResult.CurrentFolderNewState == null ? "<null>" : crawlResult.CurrentFolderNewState.Serialize());

                // Merges children that share a unique hash before any job items are built, so each
                // hash yields at most one child job item.
                var methodResult = CleanUpDuplicates(crawlResult);
                
                var items = new List<CrawlJobItem>();

                if (methodResult.Count > 0)
                { 
                    foreach (var item in methodResult)
                    {
                        // If folder processing fails during delta based incremental, a record is stored for the folder manually
                        // When a folder is processed first time during incremental using delta, this record is inserted by the stored procedure reading folders from the delta database
                        // This is why we don't use this condition for incremental delta
                        if (!_jobData.UseDeltaForIncremental && item is FolderState && jobItem.FailedPage.HasValue)
                        {
                            (item as FolderState).FailedPage = SyncToken.Empty;
                            (item as FolderState).ChangedToFullCrawl = true;
                        }

                        // Links child folders to this folder through its unique hash; child
                        // documents are left unchanged.
                        if (item is FolderState)
                            item.FolderParent = folderState.UniqueHash;

                        // Every child receives the same HasMorePages value as the current folder
                        // pass.
                        var newItem = new CrawlJobItem
                        {
                            JobHistoryId = jobItem.JobHistoryId,
                            IsFolder = item is FolderState,
                            Data = item.Serialize(),
                            UniqueHash = item.UniqueHash,
                            HasMorePages = crawlResult.HasMorePages
                        };
         
                        items.Add(newItem);
                    }
                }

                // The job item is updated in place. A subclass or cleanup state in
                // CurrentFolderNewState wins over the locally prepared folder state, whose new
                // timestamp is then not written.
                jobItem.HasMorePages = crawlResult.HasMorePages;
                folderState.Timestamp = DateTime.UtcNow;

                jobItem.Data = crawlResult.CurrentFolderNewState == null ? folderState.Serialize() : crawlResult.CurrentFolderNewState.Serialize();
                _logger.Trace("Job item data is set to: '{0}'.", jobItem.Data);
                _logger.Debug("Process method finished and returned {0} items.", items.Count);
                _logger.Trace("The items are:");
                foreach (var item in items)
                {
                    _logger.Trace("{0}", item.Data);
                }

                // Appended after the trace logging, so failure records do not appear in the logged
                // list or in the returned-items count.
                if (FailureIndependentItems != null)
                    items.AddRange(FailureIndependentItems);

                return items;
            }
            catch(Exception e)
            {
                // Even on failure the folder state, with any resume token set above, is stamped
                // and written back to the job item before the exception propagates.
                _logger.Debug("Exception caught in Process method: ", e);
                folderState.Timestamp = DateTime.UtcNow;
                jobItem.Data = folderState.Serialize();
                throw;
            }
        }

        /// <summary>
        /// Keeps the first state seen for each unique hash and copies the update time of later
        /// duplicates onto it. Example: A(t1), B, A(t2) gives two states, A carrying t2 and B, and
        /// logs one duplicate. A null UniqueHash makes the dictionary lookup throw
        /// ArgumentNullException.
        /// </summary>
        private List<CrawlItemState> CleanUpDuplicates(CrawlResult crawlResult)
        {
            var uniqueItems = new Dictionary<string, CrawlItemState>();
            int counter = 0;

            foreach (var item in crawlResult.Items)
            {
                if (uniqueItems.TryGetValue(item.UniqueHash, out CrawlItemState existingValue))
                {
                    existingValue.LastUpdateTime = item.LastUpdateTime;
                    counter++;
                }
                else
                {
                    uniqueItems.Add(item.UniqueHash, item);
                }
            }

            if (counter > 0)
                _logger.Warn($"{counter} duplicates were found in items returned by the connector");

            return uniqueItems.Values.ToList();
        }

        /// <summary>
        /// Empty or null data stands for the root: a folder with empty id, sub id, folder id and
        /// folder sub id for the destination item. Any other text must deserialize to a state,
        /// otherwise InvalidOperationException is thrown.
        /// </summary>
        private CrawlItemState DeserializeItemState(string state)
        {
            if (string.IsNullOrEmpty(state))
            {
                //the root item is going to be there
                return CreateItemState(new CrawlItem { id = "", subid = "", folderid = "", foldersubid = "", isFolder = true }, _jobData.DestinationItem.Id);
            }
            var ret = CrawlItemState.Deserialize(state);
            if (ret == null)
                throw new InvalidOperationException("Could not deserialize crawl item state");

            return ret;
        }

        /// <summary>
        /// Only the root state, whose four ids are all empty, runs cleanup; any other folder gets
        /// an empty result with no paging and no new state.
        /// </summary>
        protected virtual CrawlResult CleanupFolder(CrawlJobData jobData, FolderState state)
        {
            if (state != null && (state.Id != ""
                || state.SubId != ""
                || state.FolderId != "" || state.FolderSubId != ""))
            {
                return new CrawlResult();
            }

            var cqService = _dalServiceFactory.GetCrawlQueueService(_jobData.CacheDbConnectionItem.ConnectionString);
            
            // An empty token starts a fresh cleanup with both phases pending and no cursor.
            var cleanupEnumerationSyncToken = state.NextEnumerationSyncToken == SyncToken.Empty ? new CleanupEnumerationSyncToken() : JsonConvert.DeserializeObject<CleanupEnumerationSyncToken>(state.NextEnumerationSyncToken.ToString());

            var crawlResult = new CrawlResult();

            // Example to understand this behavior:
            // Suppose we have the following folder structure:
            // - Folder A
            // - - Doc A
            // - Folder B
            // - - Doc B            
            // If during incremental the folder A gets deleted from source then:
            // First the folder B gets deleted, in this cleanup method, ie. the FOLDERS table rows get deleted from crawl database and setting IsDeleted to true in crawl queue
            // Second the folder A gets deleted, in this cleanup method. But remember what we did above, the delete query will not return the already cleaned up folder B
            // Third the item Doc B gets deleted, in this cleanup method, ie. the DOCUMENTS table rows get deleted from crawl database and setting IsDeleted to true in crawl queue
            // Fourth the item Doc A gets deleted, in this cleanup method. But remember what we did above, the delete query will not return the already cleaned up folder B
            if (!cleanupEnumerationSyncToken.FoldersReturned)
            {
                // Polls once a second until the crawl queue reports no item for this job id, so
                // the untouched-folder query runs only after the queue has drained.
                while (cqService.IsItemInQueue(jobData.Id))
                {
                    Thread.Sleep(1000);
                }

                // Reads one page, up to MaxPageSize rows, of folders this job did not touch,
                // starting after the stored folder cursor.
                var folderDeletesResult = _jobData.CrawlJobService.GetFoldersNotTouchedByCrawl(
                                                                                                _jobData.DestinationId, 
                                                                                                _jobData.ContentId, 
                                                                                                _jobHistoryId, 
                                                                                                _jobData.ContentSourceItem.MaxPageSize, 
                                                                                                _jobData.IsIncremental, 
                                                                                                cleanupEnumerationSyncToken.FolderUniqueHash
                                                                                              );
                
                foreach(var folderDelete in folderDeletesResult)
                {
                    var item = CrawlItemState.Create(folderDelete);

                    // The folder hash is recomputed from the row's folder id and sub id before the
                    // state is marked deleted.
                    item.FolderHash = CommonFunctions.CalculateFolderHash(item.FolderId, item.FolderSubId);
                    item.IsDeleted = true;
                    crawlResult.Items.Add(item);
                }

                // A short page ends the phase. Example with MaxPageSize 100: 100 rows move the
                // cursor to the last row's hash and the next call continues; 40 rows set
                // FoldersReturned. A count that is an exact multiple needs one extra call
                // returning 0 rows.
                if (crawlResult.Items.Count < _jobData.ContentSourceItem.MaxPageSize)
                    cleanupEnumerationSyncToken.FoldersReturned = true;
                else
                    cleanupEnumerationSyncToken.FolderUniqueHash = crawlResult.Items.Last().UniqueHash;

                // Set even after the last page, so that another call is made to run the next
                // phase.
                crawlResult.HasMorePages = true;
            }
            else if (!cleanupEnumerationSyncToken.ItemsReturned)
            {
                // Same paging as the folder phase but over items, and without waiting on the
                // queue, because the folder phase has already waited.
                var itemDeletesResult = _jobData.CrawlJobService.GetItemsNotTouchedByCrawl(
                                                                                            _jobData.DestinationId, 
                                                                                            _jobData.ContentId, 
                                                                                            _jobHistoryId, 
                                                                                            _jobData.ContentSourceItem.MaxPageSize, 
                                                                                            _jobData.IsIncremental, 
                                                                                            cleanupEnumerationSyncToken.ItemsUniqueHash
                                                                                          );

                foreach (var itemDelete in itemDeletesResult)
                {
                    var item = CrawlItemState.Create(itemDelete);

                    item.FolderHash = CommonFunctions.CalculateFolderHash(item.FolderId, item.FolderSubId);
                    item.IsDeleted = true;
                    crawlResult.Items.Add(item);
                }

                // Same short-page rule as for folders, using the items cursor.
                if (crawlResult.Items.Count < _jobData.ContentSourceItem.MaxPageSize)
                    cleanupEnumerationSyncToken.ItemsReturned = true;
                else
                    cleanupEnumerationSyncToken.ItemsUniqueHash = crawlResult.Items.Last().UniqueHash;

                crawlResult.HasMorePages = true;
            }
            else
            {
                // Final step, reached only after both phases finish: removes deleted folders,
                // records this job as the last full crawl when it is not incremental, and flags
                // the global finish handler. HasMorePages stays false here, which ends the cleanup
                // cycle.
                _jobData.CrawlJobService.RemoveDeletedFolders(_jobData.DestinationId, _jobData.ContentId);

                if (!_jobData.IsIncremental)
                    _jobData.CrawlJobService.UpdateLastFullCrawlJobHistoryIds(_jobData.DestinationId, _jobData.ContentId, _jobHistoryId);

                _jobData.ShouldExecuteGlobalJobFinishedHandler = true;
            }

            // Writes the cursor back into the state; Process stores it in the job item, which
            // carries it to the next cleanup call.
            state.NextEnumerationSyncToken = new SyncToken(JsonConvert.SerializeObject(cleanupEnumerationSyncToken));
            crawlResult.CurrentFolderNewState = state;

            return crawlResult;
        }

        /// <summary>
        /// Builds deleted states, with the given hardDelete flag, for the documents stored under
        /// this folder's hash and for the folders whose parent is this folder's unique hash. It
        /// then marks the folder itself deleted in the crawl data. Deeper descendants are not
        /// collected in this call.
        /// </summary>
        protected List<CrawlItemState> GetChildrenAsDeleted(CrawlItemState state, bool hardDelete)
        {
            var crawlItemStates = new List<CrawlItemState>();

            _logger.Debug("Folder with id '" + state.Id + "', subid '" + state.SubId + "', folderid '" + state.FolderId + "', foldersubid '" + state.FolderSubId + "' is marked as deleted. Adding all child documents as folders as deleted.");

            var documents = _jobData.CrawlJobService.GetItemsByFolders(_jobData.DestinationItem.Id, _jobData.ContentId, new List<string>() { state.FolderHash });

            foreach (var doc in documents)
            {
                crawlItemStates.Add(new ItemState
                {
                    Id = doc.SourceId,
                    SubId = doc.SourceSubId,
                    FolderId = doc.SourceFolderId,
                    FolderSubId = doc.SourceFolderSubId,
                    UniqueHash = doc.UniqueHash,
                    FolderHash = doc.FolderHash,
                    IsDeleted = true,
                    HardDelete = hardDelete,
                    DestinationId = _jobData.DestinationItem.Id
                });
            }

            var folders = _jobData.CrawlJobService.GetFoldersByParent(_jobData.DestinationItem.Id, _jobData.ContentId, state.UniqueHash, _jobData.Id);

            foreach (var folder in folders)
            {
                crawlItemStates.Add(new FolderState
                {
                    Id = folder.SourceId,
                    SubId = folder.SourceSubId,
                    FolderId = folder.SourceFolderId,
                    FolderSubId = folder.SourceFolderSubId,
                    UniqueHash = folder.UniqueHash,
                    FolderHash = folder.FolderHash,
                    DestinationId = _jobData.DestinationItem.Id,
                    IsDeleted = true,
                    HardDelete = hardDelete
                });
            }

            // Runs after both child lookups, so the folder row is still unmarked while its
            // children are read.
            _jobData.CrawlJobService.SetFolderAsDeleted(_jobData.DestinationItem.Id, _jobData.ContentId, state.UniqueHash);

            return crawlItemStates;
        }

        /// <summary>
        /// Converts a connector item into a folder or document state and adds the unique hash,
        /// folder hash and destination id that Process and the crawl data use to identify it.
        /// </summary>
        protected static CrawlItemState CreateItemState(CrawlItem crawlItem, int destinationId)
        {
            CrawlItemState ret;

            if(crawlItem.isFolder)
            {
                // Deleted folders are rejected outright; folder deletions are produced by the
                // cleanup pass or GetChildrenAsDeleted instead.
                if (crawlItem.isDeleted)
                {
                    throw new InvalidOperationException("Folder items marked as deleted are not supported");
                }

                ret = new FolderState
                {
                    Id = crawlItem.id,
                    SubId = crawlItem.subid,
                    FolderId = crawlItem.folderid,
                    FolderSubId = crawlItem.foldersubid,
                    IsDeleted = crawlItem.isDeleted,
                    LastUpdateTime = crawlItem.folderLastUpdate,
                    Url = crawlItem.Url
                };

            }
            else
            {
                // ChangeIndicatorHash is the XxHash32 of the UTF-8 change indicator, with a fixed
                // placeholder text used when it is null. The unsigned result is cast to int, so in
                // the default unchecked context values above int.MaxValue turn negative.
                ret = new ItemState
                {
                    Id = crawlItem.id,
                    SubId = crawlItem.subid,
                    FolderId = crawlItem.folderid,
                    FolderSubId = crawlItem.foldersubid,
                    IsDeleted = crawlItem.isDeleted,
                    TargetId = crawlItem.remoteid,
                    Extension = crawlItem.extension,
                    LastUpdateTime = crawlItem.LastUpdateDate,
                    ChangeIndicatorHash = (int)System.IO.Hashing.XxHash32.HashToUInt32(System.Text.Encoding.UTF8.GetBytes(crawlItem.ChangeIndicator ?? "<EMPTY>"))
                };
            }

            // Both hashes are derived only from the ids and the folder flag, so the same source
            // item always maps to the same unique hash across crawls.
            ret.UniqueHash = CommonFunctions.CalculateUniqueHash(ret.Id, ret.SubId, ret.FolderId, ret.FolderSubId, crawlItem.isFolder);
            ret.FolderHash = CommonFunctions.CalculateFolderHash(ret.FolderId, ret.FolderSubId);
            ret.DestinationId = destinationId;

            return ret;
        }
    }
}
