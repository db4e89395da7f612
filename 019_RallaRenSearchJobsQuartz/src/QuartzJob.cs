/*
 * Runs one scheduled job for Quartz. It reads the stored parameters and job definition, then
 * creates a job history row, or reuses the latest one when recovering. From there it either hands
 * off to a distributed job, or builds a framework Job by reflection from the definition's handler
 * string. A framework Job is registered with the monitoring thread, checked with CanBeStarted and
 * run, and its final status and messages are written back to the latest history row. The data
 * service factory is read from the scheduler context at the start of each run and kept in a field
 * used by the helper methods.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using RallaRen.Search.JobFramework;
using RallaRen.Search.JobFramework.CrawlJobs;
using RallaRen.Search.Jobs.Quartz.Server;
using Quartz;
using DorbeRex.Search.DataAccess;
using DorbeRex.Search.Logging;
using DorbeRex.Toolkit.Common.Crawl;
using DorbeRex.Toolkit.Common.Providers;

namespace RallaRen.Search.Jobs.Quartz
{
    /// <summary>
    /// Quartz never runs two instances sharing this job key at the same time.
    /// </summary>
    [DisallowConcurrentExecution]
    public class QuartzJob : global::Quartz.IJob
    {
        /// <summary>
        /// Assigned at the start of each Execute and read by CreateJob and ExecuteDistributedJob,
        /// so both must run after it is set.
        /// </summary>
        private IDalServiceFactory _dalServiceFactory;

        private static readonly ILogger _logger = LogManager.GetLogger(typeof(QuartzJob));

        public Task Execute(IJobExecutionContext context)
        {
            // All the work runs synchronously on a thread-pool thread. The returned task completes
            // when that work returns.
            return Task.Run(() =>
            {
                _logger.Info("Execution of job with key '{0}' has begun.", context.JobDetail.Key);
                _dalServiceFactory = SchedulerContextHelper.GetDalServiceFactory(context.Scheduler.Context);

                // Parameters come from the merged map here, while CreateJob and
                // ExecuteDistributedJob read the JobDetail's own map.
                var persistedJobParameters = context.MergedJobDataMap.GetJobParameters();

                var jobHistoryService = _dalServiceFactory.GetJobHistoryService();

                JobStatus status = JobStatus.Running;

                var jobDefinitionService = _dalServiceFactory.GetJobDefinitionService();
                var jobDefintitionItem = jobDefinitionService.Get(persistedJobParameters.JobDefinitionId);
                JobHistoryItem historyRow = null;
                
                // On a recovery re-run, the latest existing history row is reused and its status
                // is carried into the job, instead of a new row being created.
                if (context.Recovering)
                {
                    historyRow = jobHistoryService.GetLatest(context.JobDetail.Key.Name);
                    status = historyRow.Status;
                }
                else
                {
                    historyRow = jobHistoryService.Create();
                    historyRow.JobTitle = context.JobDetail.Description;
                    // StartTime is the scheduled fire time cut to whole seconds, so a fire at
                    // 10:15:00.734 gives 10:15:00. Value throws if the trigger reports no previous
                    // fire time.
                    var scheduledFireTime = context.Trigger.GetPreviousFireTimeUtc();
                    var schedFireDt = scheduledFireTime.Value.UtcDateTime;
                    historyRow.StartTime = new DateTime(schedFireDt.Year, schedFireDt.Month, schedFireDt.Day, schedFireDt.Hour, schedFireDt.Minute, schedFireDt.Second, DateTimeKind.Utc);
                    status = historyRow.Status = JobStatus.Running;
                    historyRow.JobScopeId = new JobScopeIdBuilder(jobDefintitionItem.Type, persistedJobParameters.ParentItemId).ToString();
                    // Crawl handlers record the parent item as the content id. Every other handler
                    // gets its init end time set at creation.
                    if (jobDefintitionItem.Handler.Contains("CrawlJob")) historyRow.ContentId = persistedJobParameters.ParentItemId;
                    else historyRow.InitEndTime = DateTime.UtcNow;
                    historyRow.JobId = context.JobDetail.Key.Name;
                    // The row is saved before anything else runs. That way GetLatest in CreateJob
                    // and ExecuteDistributedJob returns it, and JobData.JobHistoryId becomes its
                    // id.
                    jobHistoryService.Save(historyRow);
                }

                // Distributed jobs (the target updates) are not Jobs: they run as the Quartz 2 path
                // (QuartzJobBase) ran them, and the distributed job manager closes their history row.
                if (jobDefintitionItem.Handler.Contains(".Distributed"))
                {
                    ExecuteDistributedJob(context, jobDefintitionItem.Handler);
                    return;
                }

				Job job = null;

				Stopwatch sw = Stopwatch.StartNew();
				var statusMessage = "";
				try
				{
                    job = CreateJob(context, status);
                    var loggingContext = LoggingContext.CreateForJob(job.JobData.StartOptions.Title, string.Empty,
                        job.JobData.Id, _dalServiceFactory.GetDatabaseConnectionService().GetDefaultConnectionString(),
                        job.JobData.JobHistoryId.GetValueOrDefault(), job.JobData.StartOptions.LogLevel,
                        job.LoggingEnabled);
                    LoggingContext.SetCurrent(loggingContext);
					// A fresh run starts its heartbeat now. A recovered run keeps the stored
					// heartbeat, and a null one throws into the catch below.
					if (job.Status == JobStatus.Running) job.HeartBeat = DateTime.UtcNow;
					else job.HeartBeat = historyRow.HeartBeat.Value;
                    JobMonitoringThread.Instance.RegisterJob(job);
				    try {
				        string reason;
				        // When the job refuses to start, Run is not called, the status becomes
				        // Skipped, and the refusal reason is kept as the message later written to
				        // ErrorDetails.
				        if (job.CanBeStarted(context.JobDetail.Key.Name, out reason)) {
				            job.Run();
				            statusMessage = job.StatusMessage;
				        } else {
				            statusMessage = reason;
				            job.Status = JobStatus.Skipped;
				            _logger.Warn("Job is skipped. (" + reason + ")");
				        }
				    } finally {
				        // Sits in a finally, so the job leaves monitoring even if Run throws. The
				        // history id must be set by then.
				        JobMonitoringThread.Instance.UnregisterJob(job.JobData.JobHistoryId.Value);
				    }
					if (!job.Interrupted)
					{
						// After an uninterrupted run, any status other than Failed, Error or
						// Skipped is promoted to Completed, for example Running becomes Completed.
						if (job.Status != JobStatus.Failed && job.Status != JobStatus.Error && job.Status != JobStatus.Skipped)
						    job.Status = JobStatus.Completed;
						context.SetJobStatusMessage(job.StatusMessage);
					}
					else
					{
						// An interrupted job keeps its status and holds this thread for one minute
						// before its history row is written.
						Thread.Sleep(60 * 1000);
					}
                    context.SetJobStatusMessage(job.StatusMessage);

					sw.Stop();

					_logger.Debug($"[QuartzJob] Execution for Job '{job.JobData.StartOptions.Title}' with ID {job.JobData.Id} finished in: {sw.Elapsed}");
				}
				catch (Exception ex)
				{
					_logger.Error("Unhandled exception during execution of a job.", ex);
					// With a history id, the job is marked Error and every message in the
					// exception chain is joined with " - ". An outer "Save failed" wrapping
					// "Timeout" gives "Save failed - Timeout". Without a job, only the outer
					// message is kept. A job without a history id leaves statusMessage at its
					// earlier value.
					if (job?.JobData?.JobHistoryId != null)
					{
						job.Status = JobStatus.Error;

						var sb = new StringBuilder();
						for (Exception ex2 = ex; ex2 != null; ex2 = ex2.InnerException) {
							if (sb.Length > 0) sb.Append(" - ");
							sb.Append(ex2.Message);
						}
						statusMessage = sb.ToString();
					}
					else if (job == null)
					{
						statusMessage = ex.Message;
					}
				}
				finally
				{
					if (job != null)
					{
						// The latest row is fetched again instead of reusing historyRow, and it
						// receives the job's final status whichever path was taken.
						historyRow = jobHistoryService.GetLatest(context.JobDetail.Key.Name);
						historyRow.Status = job.Status;
                        historyRow.EndTime = DateTime.UtcNow;
                        // The status message is cut to its first 250 characters: a 300-character
                        // message keeps 250, and null stays null.
                        historyRow.StatusMessage = job.StatusMessage?.Substring(0, Math.Min(job.StatusMessage.Length, 250));
						historyRow.ErrorDetails = statusMessage;
						jobHistoryService.Save(historyRow);
					}
					else if (historyRow != null)
					{
						// Job creation failed, so the row made or reused at the start is closed as
						// Error.
						historyRow.Status = JobStatus.Error;
						historyRow.EndTime = DateTime.UtcNow;
						historyRow.ErrorDetails = statusMessage;
						jobHistoryService.Save(historyRow);
					}
				}
            });
        }

        private object CreateJobFromHandler(string handler, params object[] constructorArguments)
        {
            // The handler is split at its first comma, so "A.B.MyJob, A.B" gives type "A.B.MyJob"
            // and assembly " A.B", which is everything after the comma. A handler with no comma
            // throws on the second Substring.
            var assemblyName = handler.Substring(handler.IndexOf(",", StringComparison.Ordinal) + 1);
            var typeName = handler.Substring(0, handler.IndexOf(",", StringComparison.Ordinal));

            var jobAssembly = Assembly.Load(assemblyName);

            if (jobAssembly == null)
                throw new InvalidOperationException($"Unable to load assembly '{assemblyName}'");

            var type = jobAssembly.GetType(typeName);

            if (type == null)
                throw new InvalidOperationException($"Type '{typeName}' was not found in assembly '{assemblyName}'");

            // Activator picks the constructor that matches the given arguments, so the named type
            // needs one taking them or creation throws.
            return Activator.CreateInstance(type, constructorArguments);
        }

        /// <summary>
        /// Creates the distributed job with its parameterless constructor, gives it the data
        /// service, e-mail sender and job data and runs it, as QuartzJobBase did. Execute blocks
        /// until the manager has finished the job, and the job records its own failures; a failure
        /// that leaves the history row Running is recorded here as Error.
        /// </summary>
        private void ExecuteDistributedJob(IJobExecutionContext context, string handler)
        {
            var jobHistoryService = _dalServiceFactory.GetJobHistoryService();
            try
            {
                // The distributed job is cast to RallaRen.Search.Jobs.IJob, not Quartz's IJob, and
                // gets the data service through a property rather than its constructor.
                var job = (RallaRen.Search.Jobs.IJob)CreateJobFromHandler(handler);
                job.DalFactory = _dalServiceFactory;
                job.TemplateEmailSender = new TemplateEmailSender(new SmtpServerProvider(_dalServiceFactory));
                // Its JobData is built from the latest history row for this job key, which is the
                // row that Execute saved or reused.
                job.JobData = context.JobDetail.JobDataMap.GetJobParameters().CreateJobData(context.JobDetail, context.Trigger, context.Scheduler, jobHistoryService.GetLatest(context.JobDetail.Key.Name));
                job.JobData.Recovering = context.Recovering;
                LoggingContext.SetCurrent(LoggingContext.CreateForJob(job.JobData.StartOptions.Title, string.Empty,
                    job.JobData.Id, _dalServiceFactory.GetDatabaseConnectionService().GetDefaultConnectionString(),
                    job.JobData.JobHistoryId.GetValueOrDefault(), job.JobData.StartOptions.LogLevel, job.LoggingEnabled));
                job.Execute();
                context.SetJobStatusMessage(job.StatusMessage);
            }
            catch (Exception ex)
            {
                _logger.Error("Unhandled exception during execution of a job.", ex);
                var historyRow = jobHistoryService.GetLatest(context.JobDetail.Key.Name);
                if (historyRow.Status != JobStatus.Running) return;
                var sb = new StringBuilder();
                for (Exception ex2 = ex; ex2 != null; ex2 = ex2.InnerException) {
                    if (sb.Length > 0) sb.Append(" - ");
                    sb.Append(ex2.Message);
                }
                historyRow.Status = JobStatus.Error;
                historyRow.EndTime = DateTime.UtcNow;
                historyRow.ErrorDetails = sb.ToString();
                jobHistoryService.Save(historyRow);
            }
        }

        /// <summary>
        /// Builds the framework Job named by the definition's handler, passing the data service
        /// factory to its constructor, and fills in its e-mail sender, JobData and starting status.
        /// Crawl jobs also get their queue, service client, destination factory, batch sizes and
        /// settings cache.
        /// </summary>
        private Job CreateJob(IJobExecutionContext context, JobStatus status)
        {
            var jobParameters = context.JobDetail.JobDataMap.GetJobParameters();
            var jobDefinitionService = _dalServiceFactory.GetJobDefinitionService();
            var jobHistoryServices = _dalServiceFactory.GetJobHistoryService();
            
            var jobDefinition = jobDefinitionService.Get(jobParameters.JobDefinitionId);

            var handler = jobDefinition.Handler;
            var historyItem = jobHistoryServices.GetLatest(context.JobDetail.Key.Name);

            var job = (Job)CreateJobFromHandler(handler, _dalServiceFactory);
            job.TemplateEmailSender = new TemplateEmailSender(new SmtpServerProvider(_dalServiceFactory));
            job.JobData = jobParameters.CreateJobData(context.JobDetail, context.Trigger, context.Scheduler, historyItem);
            job.JobData.Recovering = context.Recovering;
            // The status is Running for a fresh run, or the stored status on recovery.
            job.Status = status;

            var crawlJob = job as CrawlJob;
            
            if (crawlJob != null) {
                // Crawl jobs need ParentItemId, and a null value throws here. It names the content
                // item whose cache database connection feeds the crawl queue.
                var contentDatabaseId = jobParameters.ParentItemId.Value;
                var crawlContent = _dalServiceFactory.GetContentService().Get(contentDatabaseId);
                var crawlCacheDatabase = _dalServiceFactory.GetDatabaseConnectionService().Get(crawlContent.CacheDatabaseConnectionId);
                var crawlCacheDatabaseConnectionString = crawlCacheDatabase.ConnectionString;

                crawlJob.CrawlJobItemQueue = new DatabaseCrawlJobItemQueue(_dalServiceFactory, crawlCacheDatabaseConnectionString, CrawlJob.PerformanceCounterWrapper, contentDatabaseId, CrawlConstants.MaxNonFolderItemCount);
                crawlJob.CrawlServiceClient = new RestCrawlServiceClient(JobMonitoringThread.Instance);
                crawlJob.DestinationFactory = new DestinationFactory();
                crawlJob.MinBatchSize = CrawlConstants.MinBatchSize;
                crawlJob.MaxBatchSize = CrawlConstants.MaxBatchSize;
                crawlJob.JobSettingsCache = JobMonitoringThread.Instance;
            }

            return job;
        }
    }
}
