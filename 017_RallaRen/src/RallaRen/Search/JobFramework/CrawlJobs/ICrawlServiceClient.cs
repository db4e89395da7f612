/*
 * Declares a client with one call that processes a single crawl item from its processing
 * parameters under a cancellation token and returns the result.
 */
using System.Threading;
using System.Web.Http;

using RallaRen.Search.Jobs;
using RallaRen.Search.JobFramework.BackgroundTasks;
using DorbeRex.Search.DataAccess;
using DorbeRex.Search.Logging;
using DorbeRex.Search.Service.Interfaces;
using RallaRen.ContentProcessing;
using RallaRen.Search.Common;

namespace RallaRen.Search.JobFramework.CrawlJobs
{
    public interface ICrawlServiceClient
    {
        ProcessCrawlItemResult ProcessCrawlItem(ItemProcessingParameters itemProcessingParameters, CancellationToken cancellationToken);
    }
}
