/*
 * Accepts pushed change notifications for a content source and stores them in that source's crawl
 * queue. File and folder posts are turned into CrawlItemRequestModel and sent through QueueItems.
 * QueueItems converts each request into a QueuedItem with a UTC modification date and computed
 * hashes. It then passes the items and the queue's container hierarchy to
 * CrawlQueueManager.RemoveRedundantItems, and saves what that call returns. Along the way it logs
 * counts and timings. The content source is looked up first, and an InvalidOperationException from
 * that lookup becomes a 404.
 */
using System;
using DorbeRex.Search.DataAccess;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using RallaRen.Search.WebApp.Models;
using DorbeRex.Search.Logging;
using DorbeRex.Toolkit.Common;
using DorbeRex.Toolkit.Common.Crawl;

namespace RallaRen.Search.WebApp.Controllers
{
    public class CrawlQueueController : ApiController
    {
        private readonly IDalServiceFactory dalServiceFactory;
        /// <summary>
        /// A static logger shared by every instance of this controller.
        /// </summary>
        private static readonly ILogger _logger = LogManager.GetLogger(typeof(CrawlQueueController));

        public CrawlQueueController(IDalServiceFactory dalServiceFactory)
        {
            this.dalServiceFactory = dalServiceFactory;
        }

        [HttpPost]
        [Route("api/contents/{contentId}/crawlqueue")]
        public void QueueItems([FromUri]int contentId, List<CrawlItemRequestModel> pushItems)
        {
            // Done before any queue work, so a failed lookup ends the request with 404 and nothing
            // is saved.
            var contentSource = GetContentSource(contentId);
            _logger.Info($"Queue items called for content {contentSource.Title}");
            // The queue lives in the content source's cache database, so the queue service is
            // built from that connection string.
            var crawlQueueService = dalServiceFactory.GetCrawlQueueService(dalServiceFactory.GetDatabaseConnectionService()
                .Get(contentSource.CacheDatabaseConnectionId).ConnectionString);

            // ProcessChanges returns null for null or empty input, and the method then returns
            // without touching the queue.
            var items = ProcessChanges(contentId, pushItems);
            if (items == null)
                return;
            // items is a deferred Select, so Count() runs the projection. Each later enumeration
            // runs it again, recomputing hashes and dates.
            _logger.Info($"Queue items called for {items.Count()} items");

            // The first timing covers the hierarchy build and RemoveRedundantItems. The watch is
            // restarted below to time only the save.
            var watch = Stopwatch.StartNew();
            var crawlerManager = new CrawlQueueManager();
            var queueItemHierarchy = crawlQueueService.BuildContainersHierarchy(contentSource.DestinationId, contentSource.Id);

            // The hierarchy built from the destination and content ids is the input that decides
            // which items RemoveRedundantItems returns. Only the returned items are saved.
            var mergedItems = crawlerManager.RemoveRedundantItems(items, queueItemHierarchy);
            watch.Stop();
            _logger.Info($"Queue items count after removing redundant items: {mergedItems.Count()}. Processing took: {watch.ElapsedMilliseconds} ms.");

            watch.Restart();
            crawlQueueService.SaveItems(contentId, mergedItems);
            watch.Stop();
            _logger.Info($"Storing queue items took: {watch.ElapsedMilliseconds} ms.");
        }

        [HttpPost]
        [Route("api/contents/{contentId}/crawlqueue/file")]
        public void QueueFile([FromUri]int contentId, CrawlFileRequestModel pushItem)
        {
            // A single file is wrapped in a one-item list so it follows the same path as a batch,
            // including the empty-input and 404 checks.
            var processedItem = ProcessChange(pushItem);
            QueueItems(contentId, new List<CrawlItemRequestModel>{ processedItem });
        }

        [HttpPost]
        [Route("api/contents/{contentId}/crawlqueue/folder")]
        public void QueueFolder([FromUri]int contentId, CrawlFolderRequestModel pushItem)
        {
            var processedItem = ProcessChange(pushItem);
            QueueItems(contentId, new List<CrawlItemRequestModel> { processedItem });
        }


        /// <summary>
        /// Copies a file request field for field, with IsFolder fixed to false.
        /// </summary>
        private CrawlItemRequestModel ProcessChange(CrawlFileRequestModel pushItem)
        {
            return new CrawlItemRequestModel
            {
                Id = pushItem.Id,
                SubId = pushItem.SubId,
                FolderId = pushItem.FolderId,
                FolderSubId = pushItem.FolderSubId,
                Deleted = pushItem.Deleted,
                IsFolder = false,
                ModifiedDate = pushItem.ModifiedDate
            };
        }

        /// <summary>
        /// A folder request has no SubId, so an empty string is used instead, and IsFolder is fixed
        /// to true.
        /// </summary>
        private CrawlItemRequestModel ProcessChange(CrawlFolderRequestModel pushItem)
        {
            return new CrawlItemRequestModel
            {
                Id = pushItem.Id,
                SubId = string.Empty,
                FolderId = pushItem.FolderId,
                FolderSubId = pushItem.FolderSubId,
                Deleted = pushItem.Deleted,
                IsFolder = true,
                ModifiedDate = pushItem.ModifiedDate
            };
        }

        private IEnumerable<QueuedItem> ProcessChanges(int contentId, List<CrawlItemRequestModel> pushItems)
        {
            if (pushItems == null || !pushItems.Any())
            {
                _logger.Info("CrawlQueueController received an empty input. The operation will be terminated");
                return null;
            }

            return pushItems.Select(p => new QueuedItem
            {
                ContentId = contentId,
                Id = p.Id,
                SubId = p.SubId,
                FolderId = p.FolderId,
                FolderSubId = p.FolderSubId,
                IsDeleted = p.Deleted,
                IsFolder = p.IsFolder,
                ModifiedDate = GetModifiedDate(p.ModifiedDate),
                UniqueHash = CommonFunctions.CalculateUniqueHash(p.Id, p.SubId, p.FolderId, p.FolderSubId, p.IsFolder),
                FolderHash = CommonFunctions.CalculateFolderHash(p.FolderId, p.FolderSubId)
            });
        }

        /// <summary>
        /// Normalizes a pushed date to UTC. A missing date becomes the current time, and an
        /// Unspecified kind is relabelled as UTC without shifting. Any other value is converted
        /// with ToUniversalTime; for example, a Local value on a UTC+2 server moves back two hours.
        /// </summary>
        private DateTime GetModifiedDate(DateTime modifiedDate)
        {
            // default(DateTime) is DateTime.MinValue, which is the value a non-nullable DateTime
            // keeps when the caller sends none.
            if(modifiedDate == default(DateTime))
            {
                _logger.Debug("Modified date not set by caller. Using Datetime.UtcNow");
                return DateTime.UtcNow;
            }

            if(modifiedDate.Kind == DateTimeKind.Unspecified)
                return DateTime.SpecifyKind(modifiedDate, DateTimeKind.Utc);

            return modifiedDate.ToUniversalTime();
        }

        /// <summary>
        /// Turns an InvalidOperationException from the content lookup into a 404 that names the id.
        /// Any other exception propagates unchanged.
        /// </summary>
        private ContentItem GetContentSource(int contentId)
        {
            try
            {
                return dalServiceFactory.GetContentService().Get(contentId);
            }
            catch (InvalidOperationException)
            {
                
                var resp = new HttpResponseMessage(HttpStatusCode.NotFound)
                {
                    Content = new StringContent($"No content source with ID = {contentId}"),
                    ReasonPhrase = "Content Source Not Found"
                };
                throw new HttpResponseException(resp);
            }
        }
    }
}
