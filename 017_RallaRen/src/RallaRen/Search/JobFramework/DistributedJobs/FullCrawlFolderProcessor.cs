/*
 * Crawls one page of a folder during a full crawl for destination sync. ProcessFolder records any
 * connector error and rethrows it. PerformFullCrawl either lists a deleted folder's children as
 * deleted, or asks the crawl source for the page at the folder's PageToken, converts the results
 * into item states and updates the destination item's content time. When more pages exist, it
 * returns a new FolderState carrying the next token, so the following page is handled as a
 * separate item. On failure it records which page to retry and marks the destination item failed.
 */
using System;
using System.Linq;
using RallaRen.Search.JobFramework.DistributedJobs.DestinationSync;
using DorbeRex.Search.Common;
using DorbeRex.Search.Common.Crawl;
using DorbeRex.Search.DataAccess;
using DorbeRex.Search.DataAccess.DbImpl;
using DorbeRex.Search.Logging;
using DorbeRex.Search.Service.Interfaces;
using SyncToken = DorbeRex.Search.Service.Interfaces.V4.SyncToken;

namespace RallaRen.Search.JobFramework.DistributedJobs
{
    /// <summary>
    /// This class handles folders in a full crawl.
    /// </summary>
    public class FullCrawlFolderProcessor : FolderProcessorBase
    {
        private static readonly ILogger _logger = LogManager.GetLogger(typeof(FullCrawlFolderProcessor));

        public FullCrawlFolderProcessor(DestinationSyncDistributedJobData jobData) : base(jobData)
        {
        }

        protected override CrawlResult ProcessFolder(FolderState state)
        {
            try
            {
                // Any exception has a Connector error added to the item context before it
                // propagates.
                return PerformFullCrawl(state);
            }
            catch (Exception e)
            {
                ItemProcessingContext.AddError(Source.Connector, e.Message, "");
                throw;
            }
        }

        private CrawlResult PerformFullCrawl(FolderState state)
        {
            _logger.Debug(string.Format("Performing full crawl for folder. Folder id: '{0}'. CrawlItemState: '{1}'", state.FolderId, state));

            IDestinationService destinationService = _dalServiceFactory.GetDestinationService();

            // Captured before any work so that the catch block can record the exact page that
            // failed.
            var syncToken = state.PageToken;
            try
            {
                CrawlResult currentState = new CrawlResult();
                if (state.IsDeleted)
                {
                    currentState.Items.AddRange(GetChildrenAsDeleted(state, true));
                }
                else
                {
                    // On the first page (empty PageToken) the start date is set to now, and later
                    // pages keep it. The final page then sets LastUpdateTime to the start of the
                    // whole crawl, not to the end of its own page.
                    state.LastCrawlStartDate = state.PageToken != SyncToken.Empty ? state.LastCrawlStartDate : DateTime.UtcNow;

                    // An empty token means a Full crawl and any other token means Paging. A null
                    // result throws.
                    var crawlResult = _crawlSource.Crawl(state.FolderId,
                                                        state.FolderSubId,
                                                        syncToken,
                                                        false, syncToken == SyncToken.Empty ? DorbeRex.Toolkit.Common.CrawlType.Full : DorbeRex.Toolkit.Common.CrawlType.Paging, ItemProcessingContext.CancellationToken) ??
                                      throw new InvalidOperationException("Crawl returned a null collection");

                    _logger.Debug($"Retrieved '{crawlResult.Count}' items from connector");


                    // The destination item is reloaded and saved on every page, so
                    // ContentLastUpdateTime ends up reflecting the last page crawled.
                    var destItem = destinationService.Get(_jobData.DestinationItem.Id);
                    destItem.ContentLastUpdateTime = crawlResult.LastUpdateDate;
                    destinationService.Save(destItem);

                    #region Process crawled items:

                    // Each result becomes an item state bound to this destination. Cast throws if
                    // any element is not a CrawlItem.
                    currentState.Items.AddRange(
                        crawlResult.Cast<CrawlItem>().Select(x => CreateItemState(x, _jobData.DestinationItem.Id)));
                    #endregion

                    currentState.HasMorePages = crawlResult.moreExist;


                    state.LastUpdateTime = crawlResult.LastUpdateDate;
                    state.NextEnumerationSyncToken = crawlResult.NextSyncToken;
                    // The additional-changes token is only overwritten when the connector returns
                    // a non-empty one.
                    if (crawlResult.AdditionalChangesFirstSyncToken != SyncToken.Empty)
                    {
                        state.NextAdditionalChangesSyncToken = crawlResult.AdditionalChangesFirstSyncToken;
                    }

                    if (currentState.HasMorePages)
                    {
                        // The follow-up state copies the folder's identity and points PageToken at
                        // the next page. FailedPage is kept as the next token only if this page
                        // was itself a retry, so recovery mode continues across pages.
                        currentState.CurrentFolderNewState = new FolderState
                        {
                            Id = state.Id,
                            SubId = state.SubId,
                            UniqueHash = state.UniqueHash,
                            FolderId = state.FolderId,
                            FolderSubId = state.FolderSubId,
                            FolderHash = state.FolderHash,

                            PageToken = crawlResult.NextSyncToken,
                            LastUpdateTime = crawlResult.LastUpdateDate,
                            DestinationId = state.DestinationId,
                            FailedPage = state.FailedPage.HasValue ? (SyncToken?)crawlResult.NextSyncToken : null,
                            FolderParent = state.FolderParent,
                            ChangedToFullCrawl = true,
                            LastFullCrawlId = state.LastFullCrawlId,
                            NextEnumerationSyncToken = crawlResult.NextSyncToken,
                            LastCrawlStartDate = state.LastCrawlStartDate,
                            NextAdditionalChangesSyncToken = state.NextAdditionalChangesSyncToken
                        };

                        if (crawlResult.AdditionalChangesFirstSyncToken != SyncToken.Empty)
                        {
                            currentState.CurrentFolderNewState.NextAdditionalChangesSyncToken = crawlResult.AdditionalChangesFirstSyncToken;
                        }
                    }
                    else
                    {
                        state.LastUpdateTime = state.LastCrawlStartDate;
                    }
                }
                // Success clears FailedPage in both the deleted branch and the crawl branch.
                state.FailedPage = null;

                return currentState;
            }
            catch (Exception ex)
            {
                //Abort exception should be rethrown, because it can be thrown by
                //target connector when stop is pressed on service.
                ThreadAbortExceptionHandler.HandleException(ex);
                _logger.Error("Error doing a crawl: ", ex);

                
                // A non-recoverable error stores an empty token, which makes the next attempt
                // start a Full crawl from the beginning. Any other error stores the failed page's
                // token, so a retry resumes at that page.
                if (ex is NonRecoverableCrawlException) {
                    _logger.Warn("Full crawl of folder with ID '{0}' and SubID '{1}' failed and cannot be recovered. The folder will be completely recrawled during the next full crawl.",
                        state.FolderId, state.FolderSubId);
                    state.FailedPage = SyncToken.Empty;
                } else {
                    state.FailedPage = syncToken;
                }

                // The failed status and alert are saved before rethrowing. ProcessFolder then adds
                // the Connector error.
                var destItem = destinationService.Get(_jobData.DestinationItem.Id);
                destItem.LastSyncStatus = JobStatus.Failed.ToString();
                destItem.Alerts = $"Full crawl failed. [{ex.Message}]";
                destinationService.Save(destItem);
                throw;
            }
        }
    }
}
