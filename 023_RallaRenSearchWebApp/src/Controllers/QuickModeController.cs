/*
 * Accepts a quick-mode request, pulls the connection and content ids and three sync flags out of
 * the posted CustomParams, and queues one job through the injected job engine with those values as
 * its custom parameters. The action returns nothing, so the caller gets no job handle back.
 */
using RallaRen.Search.Jobs;
using RallaRen.Search.WebApp.Models;
using DorbeRex.Search.DataAccess;
using DorbeRex.Search.Logging;
using System.Collections.Generic;
using System.Web.Http;

namespace RallaRen.Search.WebApp.Controllers
{
    public class QuickModeController : ApiController
    {
        private readonly IJobEngine _jobEngine;

        public QuickModeController(IDalServiceFactory dalServiceFactory, IJobEngine jobEngine)
        {
            _jobEngine = jobEngine;
        }

        /// <summary>
        /// Synchronize all configuration and security, then queues a full crawl job.
        /// </summary>
        [HttpPost]
        [Route("api/quick-mode")]
        public void Create(QuickModeModel model)
        {
            // int.TryParse leaves connectionId at 0 when the value does not parse, null included,
            // so a bad id still queues a job with id 0 rather than failing; the (string) cast
            // needs the stored value to be a string or null.
            int.TryParse((string)model.CustomParams["connectionId"], out int connectionId);
            int.TryParse((string)model.CustomParams["contentId"], out int contentId);

            // The ids go in as parsed ints, while the three flags are cast straight to bool, so a
            // flag stored as any other type makes its cast throw before a job is queued.
            var customParameters = new Dictionary<string, object>
            {
                { "connectionId", connectionId }, // MANDATORY for SQL
                { "contentId", contentId }, // MANDATORY
                { "supportsDatastoresSync", (bool)model.CustomParams["supportsDatastoresSync"] }, // MANDATORY
                { "supportsSecuritySync", (bool)model.CustomParams["supportsSecuritySync"] }, // MANDATORY
                { "supportsDatastoreTypes", (bool)model.CustomParams["supportsDatastoreTypes"] } // MANDATORY
            };

            // ParentItemId reuses the parsed connection id, so it is 0 whenever parsing failed
            // above.
            JobStartOptions jobStartOptions = new JobStartOptions
            {
                LogLevel = LogLevel.Info,
                Title = "Quick Mode Job",
                JobDefinitionId = 13,
                ParentItemId = connectionId,
                CustomParameters = customParameters
            };

            _jobEngine.AddJob(jobStartOptions);
        }
    }
}
