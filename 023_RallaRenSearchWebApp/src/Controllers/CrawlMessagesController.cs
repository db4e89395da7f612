/*
 * Supplies a content source's crawl message summaries and the header for its crawl log view. Both
 * actions load the content item first. Its CacheDatabaseConnectionId picks the cache database
 * whose connection string builds the crawl log service. GetAll flattens, HTML-encodes and shortens
 * each message before returning the page with its total. GetHeader adds job history details only
 * when a job id is given, and always adds crawl statistics.
 */
using System.Collections.Generic;
using System.Net.Http;
using System.Web;
using System.Web.Http;
using RallaRen.Search.WebApp.Models;
using DorbeRex.Search.DataAccess;

namespace RallaRen.Search.WebApp.Controllers
{
    [RoutePrefix("api/crawl-messages")]
    public class CrawlMessagesController : ApiController
    {
        private readonly IDalServiceFactory dalServiceFactory;

        public CrawlMessagesController(IDalServiceFactory dalServiceFactory)
        {
            this.dalServiceFactory = dalServiceFactory;
        }

        [HttpGet]
        [Route("{contentId}/{jobHistoryId}/{filter=filter}/{take=take}/{skip=skip}")]
        public CrawlMessageItems GetAll(int contentId, int jobHistoryId, string filter, int take, int skip)
        {
            var contentItem = dalServiceFactory.GetContentService().Get(contentId);
            var destinationId = contentItem.DestinationId;

            var crawlLogService = dalServiceFactory.GetCrawlLogService(dalServiceFactory
                .GetDatabaseConnectionService().Get(contentItem.CacheDatabaseConnectionId).ConnectionString);
            int total;
            var crawlItemLogs = crawlLogService.GetCrawlLogSummaryItems(destinationId, contentId, jobHistoryId, filter, take, skip, out total);

            foreach (var item in crawlItemLogs)
            {
                // Newlines become spaces before encoding, so each message shows on one line and
                // its markup displays as literal text. For example, a 250-character result is
                // returned as its first 200 characters plus "...", 203 in all.
                item.Message = HttpUtility.HtmlEncode(item.Message.Replace("\n", " "));
                // The length is checked after encoding, so the 200-character cap may cut through
                // an entity such as "&amp;".
                if (item.Message.Length > 200)
                    item.Message = item.Message.Substring(0, 200) + "...";
            }

            return new CrawlMessageItems { Items = crawlItemLogs, Total = total };
        }

        [HttpGet]
        [Route("header/{contentId}/{jobHistoryId}")]
        public CrawlLogHeaderModel GetHeader(int contentId, int jobHistoryId)
        {
            var contentItem = dalServiceFactory.GetContentService().Get(contentId);

            var header = new CrawlLogHeaderModel
            {
                ContentName = contentItem.Title
            };

            // A jobHistoryId of 0 skips the job details, so the header then carries only the
            // content name and statistics.
            if (jobHistoryId != 0)
            {
                var jobHistoryItem = dalServiceFactory.GetJobHistoryService().Get(jobHistoryId);
                // The start time is shown in the server's local time zone and formatted with the
                // current culture.
                header.CrawlStartDate = jobHistoryItem.StartTime.ToLocalTime().ToString();
                header.CrawlErrorMessage = jobHistoryItem.ErrorDetails;
                // The crawl type is read from the job title prefix. Any title without that prefix
                // is reported as incremental.
                header.CrawlType =
                    jobHistoryItem.JobTitle.StartsWith("Target Full Update") ? "Full update" : "Incremental update";
                // GetDisplayJobStatus receives the milliseconds since the last heartbeat; for
                // example, a heartbeat three seconds ago gives 3000. A job with no heartbeat
                // passes int.MaxValue, the largest possible gap.
                header.CrawlStatus =
                    dalServiceFactory.GetJobHistoryService()
                        .GetDisplayJobStatus(jobHistoryItem,
                            jobHistoryItem.HeartBeat.HasValue ? (int)(System.DateTime.UtcNow - jobHistoryItem.HeartBeat.Value).TotalMilliseconds : int.MaxValue).ToString();
            }
            // Statistics are requested in every case; when no job is given, they are requested
            // with jobHistoryId 0.
            header.CrawlStatistics = dalServiceFactory.GetCrawlLogService(dalServiceFactory
                .GetDatabaseConnectionService().Get(contentItem.CacheDatabaseConnectionId).ConnectionString)
                .GetCrawlStatistics(contentItem.DestinationId, contentId, jobHistoryId);

            return header;
        }

    }

    /// <summary>
    /// Response body of CrawlMessagesController.GetAll: one page of summaries and the Total
    /// reported by the service.
    /// </summary>
    public class CrawlMessageItems
    {
        public IEnumerable<CrawlLogSummaryItem> Items { get; set; }
        public int Total { get; set; }
    }
}
