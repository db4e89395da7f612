/*
 * Refuses to start a job while another job for the same content scope is recorded as started. The
 * scope is the start options' parent item id as a string. The caller's own job id is left out, so
 * the job's own history entry cannot block it.
 */
using RallaRen.Search.Jobs;
using DorbeRex.Search.DataAccess;
using System.Collections.Generic;
using System.Linq;

namespace RallaRen.Search.JobFramework.CommonJobs
{
    public abstract class ContentSpecificJob : Job
    {
        public ContentSpecificJob(IDalServiceFactory dalServiceFactory, bool defaultHeartBeatHandling) : base(dalServiceFactory, defaultHeartBeatHandling)
        {
        }

        public override bool CanBeStarted(string jobId, out string reason)
        {
            // Reading Value requires the start options to carry a parent item id.
            int value = JobData.StartOptions.ParentItemId.Value;
            IJobHistoryService jobHistoryService = _dalServiceFactory.GetJobHistoryService();
            List<JobHistoryItem> list = (from job in jobHistoryService.GetStartedJobsForScope(value.ToString())
                                         where job.JobId != jobId
                                         select job).ToList();
            // Any other started job in this scope blocks the start.
            if (list.Any())
            {
                reason = "A job for the same content source is already started.";
                return false;
            }

            reason = null;
            return true;
        }
    }
}
