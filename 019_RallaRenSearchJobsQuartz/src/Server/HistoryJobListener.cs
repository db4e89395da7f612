/*
 * Keeps the job history table in step with Quartz runs. Before a job runs, it inserts a Started
 * row, and after the run it completes that row with end time, status, message, alerts and error
 * details. The row is found again through the history id that QuartzJobBase.Execute stores in the
 * execution context. Runs whose created job is distributed are left untouched after execution.
 */
using System;
using System.Collections.Generic;

using Quartz;
using Quartz.Util;
using DorbeRex.Search.DataAccess;
using DorbeRex.Search.Logging;

namespace RallaRen.Search.Jobs.Quartz.Server
{
    class HistoryJobListener : IJobListener
    {
        private readonly ILogger _logger = LogManager.GetLogger(typeof(HistoryJobListener));

        public HistoryJobListener()
        {
        }

        public void JobExecutionVetoed(IJobExecutionContext context)
        {
            _logger.Info("Job execution vetoed for job with key '{0}'.", context.JobDetail.Key);
        }

        public void JobToBeExecuted(IJobExecutionContext context)
        {
            _logger.Info("Job with key '{0}' is about to be executed.", context.JobDetail.Key);

            IDalServiceFactory factory = context.Scheduler.Context.GetDalServiceFactory();

            PersistedJobParameters jobParameters = context.MergedJobDataMap.GetJobParameters();

            IJobHistoryService jobHistoryService = factory.GetJobHistoryService();
            JobHistoryItem item = jobHistoryService.Create();
            item.JobTitle = context.JobDetail.Description;
            // The start time is the trigger's previous fire time in UTC with fractions of a second
            // dropped, so 10:15:30.789 becomes 10:15:30.
            DateTime previousFireTime = context.Trigger.GetPreviousFireTimeUtc().Value.UtcDateTime;
            item.StartTime = new DateTime(previousFireTime.Year, previousFireTime.Month, previousFireTime.Day, previousFireTime.Hour, previousFireTime.Minute, previousFireTime.Second, DateTimeKind.Utc);
            item.Status = JobStatus.Started;

            IJobDefinitionService jobDefinitionService = factory.GetJobDefinitionService();
            JobDefinitionItem jobDefinition = jobDefinitionService.Get(jobParameters.JobDefinitionId);

            // The scope id combines the definition type with the parent item id.
            item.JobScopeId = new JobScopeIdBuilder(jobDefinition.Type, jobParameters.ParentItemId).ToString();

            // Only handlers whose name contains ".Distributed" get the parent item id as
            // ContentId.
            if (jobDefinition.Handler.Contains(".Distributed"))
                item.ContentId = jobParameters.ParentItemId;

            item.JobId = context.JobDetail.Key.Name;

            jobHistoryService.InsertIfNotExists(item);
        }

        public void JobWasExecuted(IJobExecutionContext context, JobExecutionException jobException)
        {
            _logger.Info("Job with key '{0}' has been executed.", context.JobDetail.Key);

            // Every job seen here must derive from QuartzJobBase, otherwise this cast throws
            // outside the try block.
            var job = (QuartzJobBase)context.JobInstance;

            if (job.IsDistributed)
            {
                // Nothing to do here for distributed job manager job. 
                return;
            }

            IDalServiceFactory factory = context.Scheduler.Context.GetDalServiceFactory();
            IJobHistoryService jobHistoryService = factory.GetJobHistoryService();
            try
            {
                JobHistoryItem jobHistoryItem = jobHistoryService.Get(context.GetJobHistoryId());
                // The end time is the fire time plus the run time, so a job fired at 10:00:00 that
                // ran for 90 s gives 10:01:30.
                jobHistoryItem.EndTime = (context.FireTimeUtc.Value + context.JobRunTime).UtcDateTime;
                jobHistoryItem.StatusMessage = context.GetJobStatusMessage();

                // Messages are cut to 250 characters, both for the job's own message and, below,
                // for the exception message.
                if (jobHistoryItem.StatusMessage?.Length > 250)
                {
                    jobHistoryItem.StatusMessage = jobHistoryItem.StatusMessage.Substring(0, 250);
                }
                if (jobException == null)
                {
                    // Without an exception, a Cancelled row from a skipped run is kept,
                    // StopRequested becomes Stopped and every other status becomes Success.
                    if (jobHistoryItem.Status != JobStatus.Cancelled)
                    {
                        jobHistoryItem.Status = jobHistoryItem.Status == JobStatus.StopRequested
                            ? JobStatus.Stopped
                            : JobStatus.Success;
                    }
                }
                else
                {
                    jobHistoryItem.ErrorDetails = jobException.ToString();
                    jobHistoryItem.Status = JobStatus.Error;
                    jobHistoryItem.StatusMessage = jobException.Message?.Length > 250
                        ? jobException.Message.Substring(0, 250)
                        : jobException.Message;
                }
                jobHistoryItem.Alerts.AddRange(((QuartzJobBase)context.JobInstance).Alerts);
                jobHistoryService.Save(jobHistoryItem);

                // Info emails go out only for Success, not for Stopped or Cancelled runs.
                if (jobHistoryItem.Status == JobStatus.Success)
                {
                    job.InfoEmail();
                }
            }
            catch (Exception ex)
            {
                // Failures while loading or saving the row are logged and swallowed, so they do
                // not reach the scheduler.
                _logger.Warn($"Could not save the job result for Job ({context?.JobDetail?.Description}) with name {context?.JobDetail?.Key?.Name} in the job history table, exception:{ex}");
            }
        }

        public string Name => "HistoryJobListener";
    }
}
