/*
 * Serves a content source's crawl log as a pageable, filterable, sortable list, and marks logged
 * items for recrawl. Every action first loads the content item. Its DestinationId chooses the
 * destination, and its CacheDatabaseConnectionId chooses the cache database whose connection
 * string builds the crawl log service. GetAll checks the JSON filter and sort before querying and
 * turns validation errors into 400 responses. It then returns one page together with the total
 * count.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using RallaRen.Search.WebApp.Controllers.Common;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using DorbeRex.Search.DataAccess;

namespace RallaRen.Search.WebApp.Controllers
{
    [RoutePrefix("api/crawl-log-items")]
    public class CrawlLogItemsController : ApiController
    {
        private readonly IDalServiceFactory dalServiceFactory;

        public CrawlLogItemsController(IDalServiceFactory dalServiceFactory)
        {
            this.dalServiceFactory = dalServiceFactory;
        }

        [HttpGet]
        [Route("{contentId}/{jobHistoryId}/{filter=filter}/{take=take}/{skip=skip}/{messageHash=messageHash}/{sort=sort}")]
        public CrawlLogItems GetAll(int contentId, int jobHistoryId, string filter, int take, int skip, int? messageHash, string sort)
        {
            // Only a non-empty filter is parsed and checked. A null or empty filter goes to the
            // query unchanged.
            if (!string.IsNullOrEmpty(filter))
            {
                // Parsing happens outside the try, so only exceptions thrown by ValidateFilters
                // become the 400 response below.
                dynamic filters = JObject.Parse(filter);
                try
                {
                    CrawlLogControllerHelper.ValidateFilters(filters);
                }
                catch (Exception ex)
                {
                    throw new HttpResponseException(Request.CreateErrorResponse(HttpStatusCode.BadRequest, ex.Message, ex));
                }
            }

            // An empty orderBy is passed on when the sort array has no entries.
            var orderBy = "";

            // The sort value must deserialize to a JSON array. For example, "[]" gives Count 0,
            // which skips validation and leaves orderBy empty.
            if (((JArray)JsonConvert.DeserializeObject(sort)).Count > 0)
            {
                try
                {
                    CrawlLogControllerHelper.ValidateSortParameter(sort);
                }
                catch (Exception ex)
                {
                    var errorMessage = Request.CreateErrorResponse(HttpStatusCode.BadRequest, ex.Message, ex);
                    throw new HttpResponseException(errorMessage);
                }

                // Turns the validated sort JSON into the order-by text the crawl log query
                // receives.
                orderBy = CrawlLogControllerHelper.GenerateOrderByField(sort);
            }

            var contentItem = dalServiceFactory.GetContentService().Get(contentId);
            var destinationId = contentItem.DestinationId;

            // The crawl log is read from the content source's own cache database, so the service
            // is created per request with that connection string.
            var crawlLogService = dalServiceFactory.GetCrawlLogService(dalServiceFactory
                .GetDatabaseConnectionService().Get(contentItem.CacheDatabaseConnectionId).ConnectionString);
            int total;
            // The service returns one page chosen by take and skip, and fills total through the
            // out parameter so the client can page.
            var crawlItemLogs = crawlLogService.GetCrawlLogItems(destinationId, contentId, jobHistoryId, filter, orderBy, take, skip, messageHash, out total);

            return new CrawlLogItems {Items = crawlItemLogs, Total = total};
        }

        [HttpPost]
        [Route("actions/recrawl/{contentId}/{jobHistoryId}/{uniqueHash}")]
        public void RecrawlItem(int contentId, int jobHistoryId, string uniqueHash)
        {
            var contentItem = dalServiceFactory.GetContentService().Get(contentId);
            var destinationId = contentItem.DestinationId;
            
            var crawlLogService = dalServiceFactory.GetCrawlLogService(dalServiceFactory
                .GetDatabaseConnectionService().Get(contentItem.CacheDatabaseConnectionId).ConnectionString);
            
            crawlLogService.SetItemToRecrawl(destinationId, contentId, uniqueHash);
        }

        [HttpPost]
        [Route("actions/recrawlAll/{contentId}/{jobHistoryId}/{messageHash}")]
        public void RecrawlAll(int contentId, int jobHistoryId, string messageHash)
        {
            var contentItem = dalServiceFactory.GetContentService().Get(contentId);
            var destinationId = contentItem.DestinationId;

            var crawlLogService = dalServiceFactory.GetCrawlLogService(dalServiceFactory
                .GetDatabaseConnectionService().Get(contentItem.CacheDatabaseConnectionId).ConnectionString);
            
            crawlLogService.SetAllItemsToRecrawl(destinationId, contentId, messageHash);
        }
    }

    /// <summary>
    /// Response body of GetAll: one page of log items and the Total reported by the crawl log
    /// service.
    /// </summary>
    public class CrawlLogItems
    {
        public IEnumerable<CrawlLogItem> Items { get; set; }
        public int Total { get; set; }
    }
}
