/*
 * Turns one folder job item of a destination sync into job items for its children, and writes the
 * folder's updated state back onto that item. Process deserializes the folder state and rebuilds
 * its crawl URL. For an incremental run with a failed page it switches to a full re-crawl from
 * that page. It then calls either the subclass's ProcessFolder or, for cleanup requests,
 * CleanupFolder. The crawl items returned are de-duplicated by unique hash and wrapped as new job
 * items, and HasMorePages tells the caller whether to run the same folder again. Subclasses share
 * the job data fields set in the constructor and helpers that build item states and mark a
 * folder's children as deleted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DorbeRex.Search.Common;
using DorbeRex.Search.Common.Crawl;
using DorbeRex.Search.DataAccess;
using DorbeRex.Search.DataAccess.DbImpl;
using DorbeRex.Search.Logging;
using DorbeRex.Search.Service.Interfaces;
using SyncToken = DorbeRex.Search.Service.Interfaces.V4.SyncToken;
using DorbeRex.Toolkit.Common;
using DorbeRex.Toolkit.Common.Crawl;

namespace RallaRen.Search.JobFramework.DistributedJobs.DestinationSync
{
    public abstract class FolderProcessorBase : IItemProcessor
    {
        private static readonly ILogger _logger = LogManager.GetLogger(typeof (FolderProcessorBase));

        protected readonly IDalServiceFactory _dalServiceFactory;
        protected readonly IIndexableCrawlSource _crawlSource;
        protected readonly IDestination _destination;
        protected readonly DestinationSyncDistributedJobData _jobData;
        /// <summary>
        /// The job data's Id, passed as the crawl id to the untouched-folder and untouched-item
        /// queries and to the last-full-crawl update in cleanup.
        /// </summary>
        protected readonly int _crawlId;

        /// <summary>
        /// When retrieving folder contents, the HasMorePages can be true while items is not empty or vice versa.
        /// I am creating a class for this case to clarify what we are returning.
        /// </summary>
        protected class CrawlResult
        {
            public CrawlResult()
            {
                Items = new List<CrawlItemState>();
            }

            public List<CrawlItemState> Items { get; }

            public FolderState CurrentFolderNewState { get; set; }

            /// <summary>
            /// <para>This parameter tells processor whether to repeat the job for this folder or to move on.</para>
            /// </summary>
            public bool HasMorePages { get; set; }
        }

        /// <summary>
        /// Set only when an incremental run carries a non-empty failed page; Process appends it to
        /// the returned list after logging, so these items are returned but not traced.
        /// </summary>
        public List<DistributedJobItem> FailureIndependentItems { get; set; }

        /// <summary>
        /// Concrete class should perform actual enumeration of Folder contents.
        /// </summary>
        /// <param name="state">Current internal state of a folder to handle crawling by pages</param>
        /// <returns>Items discovered in a folder.</returns>
        protected abstract CrawlResult ProcessFolder(FolderState state);

        protected FolderProcessorBase(DestinationSyncDistributedJobData jobData)
        {
            _logger.Debug("Constructor started.");

            _jobData = jobData;
            _crawlId = jobData.Id;
            _dalServiceFactory = jobData.DalFactory;
            _crawlSource = jobData.CrawlSource;
            _destination = jobData.Destination;

            _logger.Debug("Constructor finished.");
        }

        public List<DistributedJobItem> Process(DistributedJobItem jobItem)
        {
            _logger.Debug("Process method started for state '{0}'.", jobItem.Data);

            // Only folder items are accepted, because the state below is cast to FolderState.
            if (!jobItem.IsFolder)
            {
                throw new ArgumentException(
                    "The processor does not support objects which are not folders",
                    nameof(jobItem));
            }

            // Empty data yields a root folder state with all ids empty, which is also the state
            // CleanupFolder requires; any other non-folder state makes this cast throw
            // InvalidCastException.
            var folderState = (FolderState) DeserializeItemState(jobItem.Data);
            // When the job item carries a LastFullCrawlId, its three sync values override whatever
            // the serialized state held.
            if (jobItem.LastFullCrawlId.HasValue)
            {
                folderState.LastFullCrawlId = jobItem.LastFullCrawlId; // keep the original value
                folderState.NextEnumerationSyncToken = jobItem.NextEnumerationSyncToken; // keep the original value
                folderState.NextAdditionalChangesSyncToken = jobItem.NextAdditionalChangesSyncToken; // keep the original value
            }

            // The URL is rebuilt on every call from the content source and the folder's ids, so a
            // stale URL in the stored state never survives.
            folderState.Url =
                new CrawlUrlBuilder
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
                }.ToString(false, false);

            if (_jobData.IsIncremental && jobItem.FailedPage != null)
            {
                // If the state is already marked as changed to full crawl, the page token and
                // update time it carries are kept; otherwise the crawl resumes at the failed page
                // with the job item's last update time.
                if (!folderState.ChangedToFullCrawl)
                {
                    _logger.Warn(string.Format(
                        "Doing full crawl of folder {0} from page with token '{1}', because it failed during the last full crawl.",
                        folderState.Id,
                        jobItem.FailedPage));

                    // write the failure page into folderState and restore the last update time of the job item
                    folderState.PageToken = (SyncToken) jobItem.FailedPage;
                    folderState.LastUpdateTime = jobItem.LastUpdate;
                }

                // An empty failed-page token still triggers the full-crawl switch above but adds
                // no extra item.
                if (jobItem.FailedPage != SyncToken.Empty)
                {
                    // One extra folder item describing this same folder as an existing folder,
                    // with its hashes and LastFullCrawlId, is returned alongside the children even
                    // if the crawl below produces none.
                    FailureIndependentItems = new List<DistributedJobItem>()
                    {
                        new DistributedJobItem()
                        {
                            Data = new ExistingFoldersState
                            {
                                DestinationId = folderState.DestinationId,
                                FolderHash = folderState.FolderHash,
                                FolderId = folderState.FolderId,
                                FolderSubId = folderState.FolderSubId,
                                Id = folderState.Id,
                                SubId = folderState.SubId,
                                UniqueHash = folderState.UniqueHash,
                                LastFullCrawlId = folderState.LastFullCrawlId
                            }.Serialize(),
                            IsFolder = true,
                            JobId = jobItem.JobId,
                            TargetId = jobItem.TargetId,
                            UniqueHash = jobItem.UniqueHash,
                            LastFullCrawlId = folderState.LastFullCrawlId
                        }
                    };
                }
            }

            try
            {
                var crawlResult = jobItem.IsCleanupRequest
                                      ? CleanupFolder(_jobData, folderState)
                                      : ProcessFolder(folderState);
                _logger.Trace("Current folder new state (from crawl result): '{0}'.",
                             crawlResult.CurrentFolderNewState == null
                                 ? "<null>"
                                 : crawlResult.CurrentFolderNewState.Serialize());

                // Duplicates must be removed before wrapping, since each job item is keyed by its
                // UniqueHash.
                var deduplicatedList = CleanUpDuplicates(crawlResult);

                var distributedJobItems = new List<DistributedJobItem>();
                if (deduplicatedList.Count > 0)
                {
                    foreach (var distributedJobItem in deduplicatedList)
                    {
                        // When this folder is being re-crawled after a failure, each child folder
                        // gets an empty failed page and ChangedToFullCrawl set; that flag is the
                        // one the check above reads from a deserialized state.
                        if (distributedJobItem is FolderState && jobItem.FailedPage != null)
                        {
                            ((FolderState) distributedJobItem).FailedPage = SyncToken.Empty;
                            ((FolderState) distributedJobItem).ChangedToFullCrawl = true;
                        }
                        // Only folders record the parent's UniqueHash; plain items are linked to
                        // their folder through FolderHash instead.
                        if (distributedJobItem is FolderState)
                            distributedJobItem.FolderParent = folderState.UniqueHash;

                        // New job items carry no TargetId or LastFullCrawlId, and IsFolder comes
                        // from the runtime type of the state.
                        var distributedJobItemToAdd = new DistributedJobItem
                        {
                            JobId = jobItem.JobId,
                            IsFolder = distributedJobItem is FolderState,  
                            Data = distributedJobItem.Serialize(),
                            UniqueHash = distributedJobItem.UniqueHash
                        };

                        distributedJobItems.Add(distributedJobItemToAdd);
                    }
                }

                jobItem.HasMorePages = crawlResult.HasMorePages;
                folderState.Timestamp = DateTime.UtcNow;
                // When the crawl result supplies a new state, that state is stored and the
                // timestamp set just above on folderState is not saved with it.
                jobItem.Data = crawlResult.CurrentFolderNewState == null
                                   ? folderState.Serialize()
                                   : crawlResult.CurrentFolderNewState.Serialize();
                _logger.Trace("Job item data is set to: '{0}'.", jobItem.Data);

                _logger.Debug("Process method finished and returned {0} items.", distributedJobItems.Count);
                _logger.Trace("The items are:");
                foreach (var distributedJobItem in distributedJobItems)
                {
                    _logger.Trace("{0}", distributedJobItem.Data);
                }

                if (FailureIndependentItems != null)
                    distributedJobItems.AddRange(FailureIndependentItems);

                return distributedJobItems;
            }
            catch (Exception ex)
            {
                _logger.Debug("Exception caught in Process method: ", ex);
                // The folder state, including any failed page token restored above, is saved onto
                // the job item before the exception is rethrown unchanged.
                folderState.Timestamp = DateTime.UtcNow;
                jobItem.Data = folderState.Serialize();
                throw;
            }
        }

        /// <summary>
        /// Keeps the first item seen for each UniqueHash and copies the last duplicate's
        /// LastUpdateTime onto it. Example: A(hash h, t1), B(hash h, t2) and C(hash k) give two
        /// items, A with t2 and C, and a dupsCount of 1. A null UniqueHash makes the dictionary
        /// throw.
        /// </summary>
        private List<CrawlItemState> CleanUpDuplicates(CrawlResult crawlResult)
        {
            var dict = new Dictionary<string, CrawlItemState>();
            int dupsCount = 0;
            foreach (var item in crawlResult.Items)
            {
                CrawlItemState existing;
                if (dict.TryGetValue(item.UniqueHash, out existing))
                {
                    existing.LastUpdateTime = item.LastUpdateTime;
                    dupsCount++;
                }
                else
                {
                    dict.Add(item.UniqueHash, item);
                }
            }
            if (dupsCount > 0)
                _logger.Warn($"{dupsCount} duplicates were found in items returned by the connector");

            return dict.Values.ToList();
        }

        /// <summary>
        /// A null or empty string becomes a root folder state for the job's destination; text that
        /// does not deserialize throws instead of starting a crawl with no state.
        /// </summary>
        private CrawlItemState DeserializeItemState(string state)
        {
            if (String.IsNullOrEmpty(state))
            {
                return CreateItemState(new CrawlItem() { id = "", subid = "", folderid = "", foldersubid = "", isFolder = true}, _jobData.DestinationItem.Id);
            }

            var itemState = CrawlItemState.Deserialize(state);
            if (itemState == null)
            {
                throw new InvalidOperationException("Could not deserialize crawl item state");
            }
            return itemState;
        }

        /// <summary>
        /// This function is used to clean up items/folders that left in index from last crawl
        /// </summary>
        protected virtual CrawlResult CleanupFolder(DestinationSyncDistributedJobData jobData, FolderState state)
        {
            // Cleanup runs only for the root state, where all four ids are empty, or for a null
            // state; any other folder returns an empty result with HasMorePages false.
            if (state != null && (state.Id != "" || state.SubId != "" || state.FolderId != "" || state.FolderSubId != ""))
                return new CrawlResult();
            var result = new CrawlResult();

            // Each call handles one page of at most MaxPageSize entries, taking untouched folders
            // first and looking at untouched items only once no such folders are returned.
            var folders = _jobData.DistributedJobService.GetFoldersNotTouchedByCrawl(_jobData.DestinationId,
                                                                                    _jobData.ContentId, _crawlId,
                                                                                    _jobData.ContentSourceItem.MaxPageSize,
                                                                                    _jobData.IsIncremental);
            foreach (var item in folders)
            {
                // process folders that were left undetected
                // information about the folder is taken from the index directly for maximum compatibility
                var deleteCrawlItem = CrawlItemState.Create(item);
                deleteCrawlItem.FolderHash = CommonFunctions.CalculateFolderHash(deleteCrawlItem.FolderId,
                                                                               deleteCrawlItem.FolderSubId);
                deleteCrawlItem.IsDeleted = true;
                deleteCrawlItem.HardDelete = true;
                result.Items.Add(deleteCrawlItem);
            }

            if (result.Items.Count == 0)
            {
                // process items that were left undetected
                // information about the item is taken from the index directly for maximum compatibility
                var items = _jobData.DistributedJobService.GetItemsNotTouchedByCrawl(_jobData.DestinationId,
                                                                                    _jobData.ContentId, _crawlId,
                                                                                    _jobData.ContentSourceItem.MaxPageSize,
                                                                                    _jobData.IsIncremental);
                foreach (var item in items)
                {
                    var deleteCrawlItem = CrawlItemState.Create(item);
                    deleteCrawlItem.FolderHash = CommonFunctions.CalculateFolderHash(deleteCrawlItem.FolderId,
                                                                                   deleteCrawlItem.FolderSubId);
                    deleteCrawlItem.IsDeleted = true;
                    deleteCrawlItem.HardDelete = true;
                    result.Items.Add(deleteCrawlItem);
                }
            }

            // The folder repeats while either query returns something; only a call that finds
            // nothing removes folders flagged as deleted and, on a full crawl, records this crawl
            // as the last full crawl.
            result.HasMorePages = (result.Items.Count > 0);
            if (!result.HasMorePages)
            {
                // cleanup is done, delete any folders with the IsDeleted flag set
                _jobData.DistributedJobService.RemoveDeletedFolders();
                if (!_jobData.IsIncremental)
                    _jobData.DistributedJobService.UpdateLastFullCrawlIds(_jobData.DestinationId, _jobData.ContentId, _crawlId);
            }

            // This flag is set on every cleanup call, whether or not more pages remain.
            _jobData.ShouldExecuteGlobalJobFinishedHandler = true;
            return result;
        }

        /// <summary>
        /// Returns the folder's direct child items, matched by its FolderHash, and direct child
        /// folders, matched by its UniqueHash as parent, all marked deleted with the given
        /// hardDelete. The folder itself is not in the list, but it is flagged as deleted in the
        /// store even when it has no children.
        /// </summary>
        protected List<CrawlItemState> GetChildrenAsDeleted(CrawlItemState state, bool hardDelete)
        {
            var result = new List<CrawlItemState>();

            _logger.Debug("Folder with id '" + state.Id + "', subid '" + state.SubId + "', folderid '" + state.FolderId + "', foldersubid '" + state.FolderSubId + "' is marked as deleted. Adding all child documents as folders as deleted.");

            // get all child items for the folder and send them as deleted
            var items = _jobData.DistributedJobService.GetItemsByFolders(_jobData.DestinationItem.Id, _jobData.ContentId, new List<string> { state.FolderHash });
            foreach (var item in items)
            {
                result.Add(new ItemState
                {
                    Id = item.SourceId,
                    SubId = item.SourceSubId,
                    FolderId = item.SourceFolderId,
                    FolderSubId = item.SourceFolderSubId,
                    UniqueHash = item.UniqueHash,
                    FolderHash = item.FolderHash,
                    IsDeleted = true,
                    HardDelete = hardDelete,
                    DestinationId = _jobData.DestinationItem.Id
                });
            }

            // get all child folders for the folder and send them as deleted
            var folders = _jobData.DistributedJobService.GetFoldersByParent(_jobData.DestinationItem.Id,
                                                                           _jobData.ContentId, state.UniqueHash,
                                                                           _jobData.Id);
            foreach (var folder in folders)
            {
                result.Add(new FolderState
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

            // mark folder as deleted so that it doesn't return in next full crawl
            _jobData.DistributedJobService.SetFolderAsDeleted(_jobData.DestinationItem.Id, _jobData.ContentId,
                                                             state.UniqueHash);
            return result;
        }

        /// <summary>
        /// Builds a FolderState or ItemState from a connector item and derives its hashes from the
        /// copied ids. Folders take folderLastUpdate, while items take LastUpdateDate, the deleted
        /// flag, remoteid as TargetId, and the extension.
        /// </summary>
        protected static CrawlItemState CreateItemState(CrawlItem crawlItem, int destinationId)
        {
            CrawlItemState result;
            if (crawlItem.isFolder)
            {
                // A deleted folder cannot be expressed here; GetChildrenAsDeleted covers deletion
                // of a folder's contents instead.
                if (crawlItem.isDeleted)
                {
                    throw new InvalidOperationException("Folder items marked as deleted are not supported");
                }

                result = new FolderState
                {
                    Id = crawlItem.id,
                    SubId = crawlItem.subid,
                    FolderId = crawlItem.folderid,
                    FolderSubId = crawlItem.foldersubid,
                    LastUpdateTime = crawlItem.folderLastUpdate
                };
            }
            else
            {
                result = new ItemState
                {
                    Id = crawlItem.id,
                    SubId = crawlItem.subid,
                    FolderId = crawlItem.folderid,
                    FolderSubId = crawlItem.foldersubid,
                    IsDeleted = crawlItem.isDeleted,
                    TargetId = crawlItem.remoteid,
                    Extension = crawlItem.@extension,
                    LastUpdateTime = crawlItem.LastUpdateDate
                };
            }

            // The folder flag is passed into the unique hash together with the four ids, and
            // FolderHash uses only the folder ids, so siblings in one folder share a FolderHash.
            result.UniqueHash = CommonFunctions.CalculateUniqueHash(result.Id, result.SubId, result.FolderId,
                                                                  result.FolderSubId, crawlItem.isFolder);
            result.FolderHash = CommonFunctions.CalculateFolderHash(result.FolderId, result.FolderSubId);
            result.DestinationId = destinationId;
            return result;
        }
    }
}
