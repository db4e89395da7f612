/*
 * Runs one page of an incremental crawl for a single folder and returns the items found plus the
 * folder state to save for the next call. A folder first goes through enumeration pages from the
 * crawl source. Where the source supports change-only updates, it then goes through
 * additional-changes pages, which keep only items already indexed. When HasMorePages is set,
 * CurrentFolderNewState carries the page token for the next call, and an empty PageToken marks the
 * first page of either phase. Unless the source asks for a recrawl, the folder's known subfolders
 * are then merged into the result as existing folder states; they are read once per job history
 * from a shared memory cache.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Caching;
using DorbeRex.Search.Common;
using DorbeRex.Search.DataAccess;
using DorbeRex.Search.DataAccess.DbImpl;
using DorbeRex.Search.Logging;
using DorbeRex.Toolkit.Common;
using SyncToken = DorbeRex.Search.Service.Interfaces.V4.SyncToken;
using SyncTokenUtils = DorbeRex.Search.Service.Interfaces.SyncTokenUtils;

namespace RallaRen.Search.JobFramework.CrawlJobs
{
	public class IncrementalCrawlFolderProcessor : FolderProcessorBase
	{
		private static readonly ILogger _logger = LogManager.GetLogger(typeof(IncrementalCrawlFolderProcessor));

		public IncrementalCrawlFolderProcessor(CrawlJobData jobData)
			: base(jobData)
		{
		}

		/// <summary>
		/// The exception message is recorded as a connector error on the item processing context
		/// before being rethrown, so the failure shows there as well as to the caller.
		/// </summary>
		protected override CrawlResult ProcessFolder(FolderState state)
		{
			try
			{
				return PerformIncrementalCrawl(state);
			}
			catch (Exception ex)
			{
				ItemProcessingContext.AddError(Source.Connector, ex.Message);
				throw;
			}
		}


		private CrawlResult PerformIncrementalCrawl(FolderState state)
		{
			_logger.Debug("Performing incremental crawl for folder. Folder id: '" + state.FolderId + "'. CrawlItemState: '" + state.ToString() + "'");
			var destinationService = _dalServiceFactory.GetDestinationService();
			try
			{
				var result = new CrawlResult();

				List<CrawlItemState> deletedItems = null;
				// The flag is set by an earlier call's returned state, when enumeration finished
				// or an additional-changes page still had more to read.
				if (state.IsInAdditionalChangesMode)
				{
					EnumerateAdditionalChangesPage(result, state);
				}
				else
				{
					// An empty PageToken means this is the first page for the folder, so the crawl
					// resumes from the stored enumeration token with CrawlType.Full. Later pages
					// continue from PageToken with CrawlType.Paging.
					var deltaToken = state.PageToken == SyncToken.Empty ? state.NextEnumerationSyncToken : state.PageToken;
					// A null collection from the source becomes an InvalidOperationException,
					// which the outer catch logs and rethrows.
					var crawlItems = _crawlSource.Crawl(state.FolderId, state.FolderSubId, deltaToken,
						true, state.PageToken == SyncToken.Empty ? CrawlType.Full : CrawlType.Paging, 
						ItemProcessingContext.CancellationToken) 
						?? throw new InvalidOperationException("Crawl returned a null collection");

					// On recrawl the method returns at once, without items or the subfolder merge.
					// The new state keeps the same PageToken, so the caller asks for the same page
					// again, with FailedPage reset to page zero.
					if (crawlItems.ReCrawl)
					{
						_logger.Debug("Folder with id '" + state.Id + "' is set to recrawl. Connector will be called again for full enumeration.");
						result.HasMorePages = true;
						result.CurrentFolderNewState = new FolderState
						{
							Id = state.Id,
							SubId = state.SubId,
							UniqueHash = state.UniqueHash,
							FolderId = state.FolderId,
							FolderSubId = state.FolderSubId,
							FolderHash = state.FolderHash,
							PageToken = state.PageToken,
							LastUpdateTime = state.LastUpdateTime,
							DestinationId = state.DestinationId,
							FailedPage = SyncTokenUtils.PageNumberToSyncToken(0),
							FolderParent = state.FolderParent,
							LastFullCrawlJobHistoryId = state.LastFullCrawlJobHistoryId,
							NextEnumerationSyncToken = state.NextEnumerationSyncToken,
							NextAdditionalChangesSyncToken = state.NextAdditionalChangesSyncToken,
							LastCrawlStartDate = state.LastCrawlStartDate,
							ChangedToFullCrawl = true // marked to ignore out commit if some items had been processed out of order already
						};
						return result;
					}
					else
					{
						_logger.Debug($"Retrieved '{crawlItems.Count}' items from connector");
						// The deleted flag means the folder itself is gone, so its children are
						// reported as deleted instead of the page being read.
						if (!crawlItems.deleted)
						{
							result.Items.AddRange(crawlItems.Cast<CrawlItem>().Select(x => CreateItemState(x, _jobData.DestinationItem.Id)));
							result.HasMorePages = crawlItems.moreExist;
							// This mutates the caller's state object, and the additional-changes
							// switch below copies this updated token.
							state.NextEnumerationSyncToken = crawlItems.NextSyncToken;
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
									PageToken = crawlItems.NextSyncToken,
									LastUpdateTime = crawlItems.LastUpdateDate,
									DestinationId = state.DestinationId,
									FailedPage = state.FailedPage != null ? crawlItems.NextSyncToken : (SyncToken?)null,
									FolderParent = state.FolderParent,
									LastFullCrawlJobHistoryId = state.LastFullCrawlJobHistoryId,
									NextEnumerationSyncToken = crawlItems.NextSyncToken,
									NextAdditionalChangesSyncToken = state.NextAdditionalChangesSyncToken,
									LastCrawlStartDate = state.LastCrawlStartDate
								};
							}
							else
							{
								// Permanent change log entries are keyed by folder id and sub id
								// joined with a pipe, for example "A" and "B" give "A|B". They are
								// added only on the last enumeration page.
								var folderUniqueKeyHash = state.FolderId + "|" + state.FolderSubId;
								if (_jobData.PermanentChangeLogItems.ContainsKey(folderUniqueKeyHash))
								{
									foreach (var x in _jobData.PermanentChangeLogItems[folderUniqueKeyHash])
									{
										var uniqueHash = CommonFunctions.CalculateUniqueHash(x.id, x.subid, x.folderid, x.foldersubid);
										// An entry is skipped when an item with the same unique
										// hash is already in the result, so a page item is never
										// duplicated by its log entry.
										if (result.Items.FirstOrDefault(i => i.UniqueHash == uniqueHash) == null)
										{
											result.Items.Add(new ItemState
											{
												Id = x.id,
												SubId = x.subid,
												FolderId = x.folderid,
												FolderSubId = x.foldersubid,
												UniqueHash = uniqueHash,
												FolderHash = CommonFunctions.CalculateFolderHash(x.folderid, x.foldersubid),
												Extension = "spw",
												DestinationId = _jobData.DestinationItem.Id,
												RetryCount = x.errorCount
											});
										}
									}
								}
								// The switch needs change-only update support. Datastore-based
								// sources with an empty FolderId are excluded unless FolderSubId
								// is set. For example, FolderId "" with FolderSubId "" does not
								// switch, while FolderId "" with FolderSubId "x" does.
								if ((_crawlSource.CrawlSource?.SupportsChangeOnlyUpdate ?? false)
									&& (
										!(
											_crawlSource.CrawlSource.DatastoreBased
											&& string.IsNullOrEmpty(state.FolderId)
										)
										|| !string.IsNullOrEmpty(state.FolderSubId)
									)
								)
								{
									// PageToken is reset to empty so that
									// EnumerateAdditionalChangesPage starts from
									// NextAdditionalChangesSyncToken on the next call.
									result.HasMorePages = true;
									result.CurrentFolderNewState = new FolderState
									{
										Id = state.Id,
										SubId = state.SubId,
										UniqueHash = state.UniqueHash,
										FolderId = state.FolderId,
										FolderSubId = state.FolderSubId,
										FolderHash = state.FolderHash,
										PageToken = SyncToken.Empty,
										LastUpdateTime = crawlItems.LastUpdateDate,
										DestinationId = state.DestinationId,
										FailedPage = state.FailedPage != null ? crawlItems.NextSyncToken : (SyncToken?)null,
										FolderParent = state.FolderParent,
										LastFullCrawlJobHistoryId = state.LastFullCrawlJobHistoryId,
										NextEnumerationSyncToken = state.NextEnumerationSyncToken,
										NextAdditionalChangesSyncToken = state.NextAdditionalChangesSyncToken,
										LastCrawlStartDate = state.LastCrawlStartDate,
										IsInAdditionalChangesMode = true
									};
								}
							}
						}
						else
						{
							// The children come back from GetChildrenAsDeleted and are marked on
							// the caller's state as belonging to a deleted folder.
							deletedItems = GetChildrenAsDeleted(state, false);
							result.Items.AddRange(deletedItems);
							state.IsDeleted = true;
						}
						// Both the deleted and non-deleted branches record the source's last
						// update date on the caller's state.
						state.LastUpdateTime = crawlItems.LastUpdateDate;
					}
				}

				// The subfolder map is cached per job history and shared by reference across
				// threads. Double-checked locking on FolderByParentSync means only one thread per
				// job queries GetAllFoldersByParent. The sliding expiration keeps the entry alive
				// while it is in use.
				var cacheKey = $"SubFolders_{_jobHistoryId}";
				var folders = (Dictionary<string, List<CrawledItem>>)MemoryCache.Default[cacheKey];
				if (folders == null)
				{
					lock (_jobData.FolderByParentSync)
					{
						folders = (Dictionary<string, List<CrawledItem>>)MemoryCache.Default[cacheKey];
						if (folders == null)
						{
							folders = _jobData.CrawlJobService.GetAllFoldersByParent(
								_jobData.DestinationId,
								_jobData.ContentId,
								_jobHistoryId
							);
							MemoryCache.Default.Add(cacheKey, folders,
								new CacheItemPolicy { SlidingExpiration = TimeSpan.FromMinutes(30) });
						}
					}
				}

				// check if folder has subfolders
				folders.TryGetValue(state.UniqueHash, out List<CrawledItem> items);
				// The map is keyed by the parent's unique hash, so items is null when this folder
				// has no stored subfolders.
				if (items != null)
				{
					_logger.Debug($"Retrieved {items.Count} subfolders for folderid: {state.FolderId} and foldersubId: {state.FolderSubId}");
					foreach (var folder in items)
					{
						// The explicit cast expects any result item sharing a subfolder's hash to
						// be a FolderState.
						var folderState = (FolderState)result.Items.Where(cr => cr.UniqueHash == folder.UniqueHash).FirstOrDefault();
						if (folderState != null)
						{
							// A subfolder returned by this page keeps its stored failed page, sync
							// tokens and update time, so its own incremental crawl resumes where
							// it left off.
							folderState.Existing = true;
							folderState.FailedPage = folder.FailedPage;
							// SpecifyKind relabels the stored value as UTC without converting it.
							folderState.LastUpdateTime = DateTime.SpecifyKind(folder.LastUpdateDate, DateTimeKind.Utc);
							folderState.NextAdditionalChangesSyncToken = folder.NextAdditionalChangesSyncToken;
							folderState.NextEnumerationSyncToken = folder.NextEnumerationSyncToken;
						}
						else
						{
							// A stored subfolder missing from this page is still added as
							// existing, so it is crawled even when the source did not list it.
							folderState = new FolderState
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
							result.Items.Add(folderState);
						}
					}
				}
				// Find removed items
				deletedItems = result.Items.Where(i => i.IsDeleted).ToList();

				_logger.Debug($"Returning {result.Items.Count} items for folder id: {state.FolderId} after incremental crawl. Deleted items: {deletedItems.Count}");
				return result;
			}
			catch (Exception ex)
			{
				ThreadAbortExceptionHandler.HandleException(ex);
				_logger.Error("Error doing a crawl: ", ex);
				// A non-recoverable crawl error also logs a warning that only a full crawl of the
				// folder can recover it; the exception is still rethrown.
				if (ex is DorbeRex.Search.Common.Crawl.NonRecoverableCrawlException)
				{
					_logger.Warn("Incremental crawl of folder with ID '{0}' and SubID '{1}' failed and cannot be recovered by subsequent incremental crawls. A full crawl of the folder is required.", state.FolderId, state.FolderSubId);
				}
				throw;
			}
		}

		/// <summary>
		/// The first page reads from NextAdditionalChangesSyncToken and later pages from PageToken.
		/// Each change's id is hashed, the hashes are looked up among existing indexed items, and
		/// only changes whose id maps to an indexed hash are returned.
		/// </summary>
		private void EnumerateAdditionalChangesPage(CrawlResult result, FolderState state)
		{
			var deltaToken = state.PageToken == SyncToken.Empty ? state.NextAdditionalChangesSyncToken : state.PageToken;
			var changes = GetAdditionalChanges(state.FolderId, state.FolderSubId, deltaToken, state.PageToken == SyncToken.Empty, System.Threading.CancellationToken.None);

			_logger.Debug($"GetAdditionalChanges retrieved '{changes?.Count}' items from connector");
			var crawlItems = changes.Cast<CrawlItem>().ToList();
			var hashesForItems = new Dictionary<string, string>();
			// Duplicate ids are hashed once and warned about. If the hash is indexed, every change
			// with that id still passes the id filter below, so two changes with id "7" both
			// appear in the result.
			foreach (var change in crawlItems)
			{
				if (!hashesForItems.ContainsKey(change.id))
					hashesForItems.Add(change.id, CommonFunctions.CalculateUniqueHash(change.id, change.subid, change.folderid, change.foldersubid));
				else
					_logger.Warn("Item with Id " + change.id + " was reported more than once by the connector.");
			}

			var changedIndexedItems = _jobData.CrawlJobService.GetExistingItems(
				_jobData.ContentId,
				_jobData.DestinationId,
				hashesForItems.Values.ToList()
			);

			// The indexed hashes are mapped back to item ids, because the changes are filtered by
			// id rather than by hash.
			var changedIndexedItemsIds = hashesForItems
				.Where(x => changedIndexedItems.Keys.Contains(x.Value))
				.Select(y => y.Key).ToList();

			result.Items.AddRange(crawlItems
				.Where(y => changedIndexedItemsIds.Contains(y.id))
				.Select(x => CreateItemState(x, _jobData.DestinationItem.Id)));

			// The caller's state keeps the newest additional-changes token even on the last page,
			// so a later crawl resumes from it.
			state.NextAdditionalChangesSyncToken = changes.NextSyncToken;
			result.HasMorePages = changes.moreExist;

			// On the last page no new folder state is set here, which ends additional-changes mode
			// for this folder.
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
					PageToken = changes.NextSyncToken,
					LastUpdateTime = changes.LastUpdateDate,
					DestinationId = state.DestinationId,
					FailedPage = state.FailedPage != null ? changes.NextSyncToken : (SyncToken?)null,
					FolderParent = state.FolderParent,
					LastFullCrawlJobHistoryId = state.LastFullCrawlJobHistoryId,
					NextEnumerationSyncToken = state.NextEnumerationSyncToken,
					NextAdditionalChangesSyncToken = changes.NextSyncToken,
					LastCrawlStartDate = state.LastCrawlStartDate,
					IsInAdditionalChangesMode = true
				};
			}
		}

		/// <summary>
		/// A null result from DoCrawlChanges becomes an empty collection, so callers can read
		/// Count, NextSyncToken and moreExist without null checks. The noContinuationTokenFound
		/// value it reports is not passed on.
		/// </summary>
		private CrawlItemCollection GetAdditionalChanges(string folderId, string folderSubId, SyncToken deltaSyncToken, bool isFirstPage, System.Threading.CancellationToken cancellationToken)
		{
			var noContinuationTokenFound = false;

			return _crawlSource.DoCrawlChanges(
				folderId, 
				folderSubId,
				deltaSyncToken,
				ref noContinuationTokenFound,
				isFirstPage,
				cancellationToken
			) ?? new CrawlItemCollection();
		}
	}
}
