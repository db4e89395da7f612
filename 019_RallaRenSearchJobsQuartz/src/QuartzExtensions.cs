/*
 * Stores PersistedJobParameters in a Quartz JobDataMap under one fixed key and puts a status
 * message into the execution context. It also turns stored parameters, together with a job's
 * detail, trigger, scheduler and latest history row, into a JobData for the job framework.
 * QuartzJob builds JobData this way for both framework jobs and distributed jobs.
 */
using RallaRen.Search.JobFramework;
using RallaRen.Search.JobFramework.CrawlJobs;
using RallaRen.Search.Jobs.Quartz.Server;
using Quartz;
using Quartz.Impl.Triggers;
using DorbeRex.Search.Common;
using DorbeRex.Search.DataAccess;
using DorbeRex.Toolkit.Common.Crawl;
using DorbeRex.Toolkit.Common.Providers;

namespace RallaRen.Search.Jobs.Quartz
{
    public static class QuartzExtensions
    {
        private const string JobParametersKey = "JobParameters";
        private const string JobStatusMessageKey = "JobStatusMessage";

        public static PersistedJobParameters GetJobParameters(this JobDataMap jobDataMap)
        {
            // The cast throws if the entry under this key holds another type.
            return (PersistedJobParameters)jobDataMap[JobParametersKey];
        }

        public static void SetJobParameters(this JobDataMap jobDataMap, PersistedJobParameters parameters)
        {
            jobDataMap[JobParametersKey] = parameters;
        }

        public static void SetJobStatusMessage(this IJobExecutionContext context, string jobStatusMessage)
        {
            context.Put(JobStatusMessageKey, jobStatusMessage);
        }

        public static JobData CreateJobData(this PersistedJobParameters parameters, IJobDetail jobDetail, ITrigger jobTrigger,
            IScheduler scheduler, JobHistoryItem latestHistoryItem)
        {
            var job = new JobData();
            job.StartOptions = parameters.CreateJobStartOptions();
            job.Scheduler = scheduler;
            job.StartOptions.Title = jobDetail.Description;

            job.Id = jobDetail.Key.Name;
            job.JobHistoryId = latestHistoryItem?.Id;

            ICronTrigger cronTrigger = null;

            if (jobTrigger != null)
            {
                // NextRun takes the trigger's next fire time. It stays null when the trigger will
                // not fire again.
                var previousRun = jobTrigger.GetNextFireTimeUtc();
                job.NextRun = previousRun?.UtcDateTime;
                cronTrigger = jobTrigger as ICronTrigger;
                // Only a cron trigger yields a JobWorkSchedule. Any other trigger gives no
                // schedule and is described as "One time".
                job.StartOptions.Schedule = cronTrigger == null ? null : new JobWorkSchedule(cronTrigger.CronExpressionString);
                job.ScheduleDescription = cronTrigger == null ? "One time" : cronTrigger.GetExpressionSummary();
                // Blocks on the asynchronous state query, and only a paused trigger marks the job
                // disabled. With no trigger, Enabled keeps its default.
                var state = scheduler.GetTriggerState(jobTrigger.Key).GetAwaiter().GetResult();
                job.Enabled = state != TriggerState.Paused;
            }

            var status = latestHistoryItem == null ? JobStatus.NeverRan : (latestHistoryItem.Status);
            // A Completed last run of a cron-triggered job is reported as NeverRan, while a
            // one-time job keeps Completed.
            if (status == JobStatus.Completed && cronTrigger != null)
            {
                status = JobStatus.NeverRan;
            }

            job.Status = status;
            job.Name = jobDetail.Description;
            return job;
        }
    }
}
