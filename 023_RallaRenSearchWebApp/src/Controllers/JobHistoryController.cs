/*
 * Serves job history records through a paged OData endpoint and reports how many jobs are running
 * for a scope. Paging comes from the shared queryable base class, which gets the job history
 * service through the factory delegate given in the constructor; CreateModel passes each item
 * through unchanged. GetPage then changes every item of the returned page before it is sent.
 */
using System;
using System.Collections.Generic;
using System.Web.Http;
using RallaRen.Search.WebApp.Controllers.Common;
using DorbeRex.Search.DataAccess;
using System.Collections;

namespace RallaRen.Search.WebApp.Controllers
{
    [RoutePrefix("api/jobhistory")]
    public class JobHistoryController : QueryableControllerBase2<JobHistoryItem>
    {
        private readonly IDalServiceFactory _dalServiceFactory;
        private readonly IAuditLogService _auditLogService;

        /// <summary>
        /// The base class receives a delegate instead of a service instance, so it asks the factory
        /// for the job history service itself; the factory is also kept here for GetRunningJobs and
        /// GetPage.
        /// </summary>
        public JobHistoryController(IDalServiceFactory dalServiceFactory, IAuditLogService auditLogService): base(() => dalServiceFactory.GetJobHistoryService(), auditLogService, dalServiceFactory)
        {
            _dalServiceFactory = dalServiceFactory;
            _auditLogService = auditLogService;
        }

        protected override JobHistoryItem CreateModel(JobHistoryItem item)
        {
            return item;
        }

        [HttpGet]
        [Route("getjobs/{id}")]
        public int GetRunningJobs(string id)
        {
            var jobHistoryService = _dalServiceFactory.GetJobHistoryService();
            ICollection<JobHistoryItem> runningJobs = jobHistoryService.GetRunningJobsForScope(id);
            // Only the number of running jobs for the scope id is returned, not the jobs
            // themselves.
            return runningJobs.Count;
        }

        [HttpGet]
        [Route("")]
        public override Microsoft.AspNet.OData.PageResult<JobHistoryItem> GetPage(Microsoft.AspNet.OData.Query.ODataQueryOptions<JobHistoryItem> options)
        {
            var result = base.GetPage(options);
            var jobHistoryService = _dalServiceFactory.GetJobHistoryService();
            foreach (JobHistoryItem jobHistoryItem in result)
            {
                // ToLocalTime treats a value of Unspecified kind as UTC and leaves a Local value
                // as it is; the items are changed in place inside the page that is returned.
                jobHistoryItem.StartTime = jobHistoryItem.StartTime.ToLocalTime();
                if (jobHistoryItem.EndTime != null)
                {
                    jobHistoryItem.EndTime = jobHistoryItem.EndTime.Value.ToLocalTime(); ;
                }
                
                // The status shown depends on how many milliseconds have passed since the last
                // heartbeat, measured in UTC. An item without a heartbeat counts as having none
                // at all, as in GetActiveJobs.
                jobHistoryItem.DisplayStatus = jobHistoryService.GetDisplayJobStatus(jobHistoryItem, jobHistoryItem.HeartBeat.HasValue ? (int)(DateTime.UtcNow - jobHistoryItem.HeartBeat.Value).TotalMilliseconds : int.MaxValue);
               
            }
            return result;
        }
    }
}
