/*
 * Runs a scheduled Quartz job by building the real job object from a stored job definition and
 * handing execution to it. Execute stores the Quartz context first, because the lazily loaded
 * data-access factory and CreateJob both read it. CreateJob resolves the handler, possibly
 * swapping an incremental sync for a full one, creates it by reflection and fills its JobData. The
 * created job is kept in _jobImpl, so Interrupt, Alerts, IsDistributed and the email methods,
 * called later by the history listener and the scheduler, reach the same instance. Subclasses
 * decide whether a run is skipped as a duplicate.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Threading;

using RallaRen.Search.JobFramework;
using RallaRen.Search.Jobs.Quartz.Client;
using RallaRen.Search.Jobs.Quartz.Server;
using RallaRen.Search.Jobs;

using Quartz;

using DorbeRex.Search.DataAccess;
using DorbeRex.Search.Logging;

namespace RallaRen.Search.Jobs.Quartz
{
    public abstract class QuartzJobBase : global::Quartz.IJob, global::Quartz.IInterruptableJob
    {
        private static readonly ILogger _logger = LogManager.GetLogger(typeof(QuartzJobBase));

        /// <summary>
        /// Set at the start of Execute. DalFactory, CreateJob and Interrupt all read it, so none of
        /// them can run before Execute has.
        /// </summary>
        private IJobExecutionContext _context;
        /// <summary>
        /// Holds the job built by CreateJob and stays null until then.
        /// </summary>
        private IJob _jobImpl;
        private IDalServiceFactory _dalFactory;
        private IJobEngine _jobEngine;

        public void Execute(IJobExecutionContext context)
        {
            _logger.Info("Execution of job with key '{0}' has begun.", context.JobDetail.Key);
            IJob job = null;
            var sw = Stopwatch.StartNew();
            try
            {
                _context = context;
                job = CreateJob(context.JobDetail.JobDataMap.GetJobParameters());

                var ctx = LoggingContext.CreateForJob(job.JobData.StartOptions.Title, "", job.JobData.Id, job.DalFactory.GetDatabaseConnectionService().GetDefaultConnectionString(), job.JobData.JobHistoryId.GetValueOrDefault(), job.JobData.StartOptions.LogLevel, job.LoggingEnabled);
                // The history id goes into the Quartz context as well as the logging context.
                // HistoryJobListener.JobWasExecuted reads it back with GetJobHistoryId to update
                // the same row.
                context.SetJobHistoryId(job.JobData.JobHistoryId.Value);
                LoggingContext.SetCurrent(ctx);

                // When the subclass reports a concurrent run, the history row is marked Cancelled
                // and the method returns without throwing. The listener then sees no exception and
                // keeps Cancelled instead of writing Success.
                if (CheckIfJobIsAlreadyRunning(job.JobData))
                {
                    string message = "Job '" + job.JobData.Name + "' is skipped, because another instance of the same job is already running.";
                    _logger.Warn(message);
                    job.Alerts = new List<string> { message };
                    job.JobData.Status = JobStatus.Cancelled;

                    IJobHistoryService jobHistoryService = DalFactory.GetJobHistoryService();
                    var item = jobHistoryService.Get(job.JobData.JobHistoryId.Value);
                    item.Status = JobStatus.Cancelled;

                    jobHistoryService.Save(item);
                    context.SetJobStatusMessage(message);
                    sw.Stop();
                    return;
                }

                job.Execute();
                context.SetJobStatusMessage(job.StatusMessage);
                sw.Stop();
                _logger.Debug($"[QuartzJob] Execution for Job '{job.JobData.StartOptions.Title}' with ID {job.JobData.Id} finished in: {sw.Elapsed}");
            }
            catch (ThreadAbortException)
            {
                // Thread aborts are only logged with the elapsed time and rethrown, so no error
                // email is sent for them.
                sw.Stop();
                _logger.Info("[QuartzJob] Thread of Quartz job was aborted after executing for " + sw.Elapsed);
                throw;
            }
            catch (Exception ex)
            {
                // job is null when creation itself failed, and then only the log entry is written.
                if (job != null)
                {
                    // The ?? is applied after the string concatenation, so the whole error text is
                    // used only when the job left no status message of its own.
                    context.SetJobStatusMessage(job.StatusMessage ?? "Error executing a job: " + ex.Message + ". Check logs for more details.");
                    ErrorEmail($"Job '{job.JobData.StartOptions.Title}' failed after {sw.Elapsed}; Error details: {ex}.");
                }
                _logger.Error("Unhandled exception during execution of a job.", ex);
                throw;
            }
        }

        /// <summary>
        /// Fetched from the scheduler context on first use and cached for the life of this
        /// instance.
        /// </summary>
        IDalServiceFactory DalFactory
        {
            get
            {
                if (_dalFactory == null)
                {
                    _dalFactory = _context.Scheduler.Context.GetDalServiceFactory();
                }
                return _dalFactory;
            }
        }

        /// <summary>
        /// Built on first use over the same cached factory.
        /// </summary>
        protected IJobEngine JobEngine
        {
            get
            {
                if (_jobEngine == null)
                {
                    _jobEngine = new RemoteJobEngine(DalFactory);
                }
                return _jobEngine;
            }
        }

        IJob CreateJobFromHandler(string handler)
        {
            IJob job = null;
            // The handler is split at its first comma: the part before it is the class name and
            // the rest is the assembly name. For example, "A.B.MyJob,MyAssembly" gives path
            // "A.B.MyJob" and type "MyAssembly". A handler without a comma makes the second
            // Substring throw.
            string type = handler.Substring(handler.IndexOf(",", StringComparison.Ordinal) + 1);
            string path = handler.Substring(0, handler.IndexOf(",", StringComparison.Ordinal));            

            Assembly assembly = Assembly.Load(type);
            if (assembly == null)
            {
                throw new InvalidOperationException("Unable to load assembly " + type);
            }

            // The class name is matched ignoring case, and the created object must implement IJob
            // or the cast throws.
            job = (IJob)assembly.CreateInstance(path, true);
            if (job == null)
            {
                throw new InvalidOperationException("Create instance failed for class " + path);
            }
            return job;
        }

        private IJob CreateJob(PersistedJobParameters jobParameters)
        {
            IJobDefinitionService jobDefinitionService = DalFactory.GetJobDefinitionService();
            IJobHistoryService jobHistoryService = DalFactory.GetJobHistoryService();

            JobDefinitionItem jobDefinition = jobDefinitionService.Get(jobParameters.JobDefinitionId);

            string handler = jobDefinition.Handler;

            // A non-null result from the check replaces the definition's handler, while null keeps
            // it.
            handler = CheckAndResumeFailedCrawl(jobParameters, jobDefinitionService) ?? handler;

            _jobImpl = CreateJobFromHandler(handler);
            _jobImpl.DalFactory = DalFactory;
            _jobImpl.TemplateEmailSender = new TemplateEmailSender(new DorbeRex.Toolkit.Common.Providers.SmtpServerProvider(DalFactory) );

            // The newest history entry for this Quartz job key is passed to CreateJobData along
            // with the parameters and the Quartz detail, trigger and scheduler.
            var latestJobHistory = jobHistoryService.GetLatest(_context.JobDetail.Key.Name);
            _jobImpl.JobData = QuartzExtensions.CreateJobData(jobParameters, _context.JobDetail, _context.Trigger, _context.Scheduler, latestJobHistory);
            // Copied from Quartz, which sets it when the run is a re-execution after scheduler
            // recovery.
            _jobImpl.JobData.Recovering = _context.Recovering;

            return _jobImpl;
        }

        private string CheckAndResumeFailedCrawl(PersistedJobParameters jobParameters, IJobDefinitionService jobDefinitionService)
        {
            string handler = null;

            // Only a run of the definition titled "Target Incremental Update" can be switched.
            // When its content item has FullCrawlNeeded set, the handler of "Target Full Update"
            // is returned instead. ParentItemId must have a value on this path.
            var fullContentUpdate = jobDefinitionService.GetByTitle("Target Incremental Update");
            if (jobParameters.JobDefinitionId == fullContentUpdate.Id)
            {
                var content = DalFactory.GetContentService().Get(jobParameters.ParentItemId.Value);
                if (content.FullCrawlNeeded)
                {
                    _logger.Warn("There was no completed full sync on content '" + content.Title + "', therefore current incremental sync is changed to a full one.");
                    handler = jobDefinitionService.GetByTitle("Target Full Update").Handler;
                }
            }

            return handler;
        }

        public void Interrupt()
        {
            _logger.Info("Interrupt signal received");
            IJobHistoryService jobHistoryService = DalFactory.GetJobHistoryService();
            // The stop, pause or resume intent is read from the latest not-skipped history row for
            // this job key. Any status other than the five listed sets no flag.
            var jobHistoryItem = jobHistoryService.GetLatestNotSkipped(_context.JobDetail.Key.Name);
            switch (jobHistoryItem.Status)
            {
                case JobStatus.StopRequested:
                case JobStatus.Stopped:
                    _jobImpl.StopRequested = true;
                    break;
                case JobStatus.Pausing:
                case JobStatus.Paused:
                    _jobImpl.PauseRequested = true;
                    break;
                case JobStatus.Started:
                    _jobImpl.ResumeRequested = true;
                    break;
            }
        }

        /// <summary>
        /// Returns an empty list when no job was created, so the listener can still append alerts
        /// after a failed creation.
        /// </summary>
        public List<string> Alerts => _jobImpl == null ? new List<string>() : _jobImpl.Alerts;

        /// <summary>
        /// Decided by the runtime class name of the created job: a class whose name starts with
        /// "Distributed" makes the listener skip its history update.
        /// </summary>
        public bool IsDistributed => _jobImpl.GetType().Name.StartsWith("Distributed");

        public void ErrorEmail(string exceptionMessage)
        {
            _jobImpl.ErrorEmail(exceptionMessage);
        }

        /// <summary>
        /// Status emails are sent only when the job enables info alerts; the listener calls this
        /// after a successful run.
        /// </summary>
        public void InfoEmail()
        {
            if (_jobImpl.InfoAlertEnabled)
            {
                _logger.Debug("Sending status emails.");
                _jobImpl.InfoEmail();
                _logger.Debug("Status emails sent.");
            }
        }

        /// <summary>
        /// Return true to skip this run as a duplicate; DistributedQuartzJob always returns false.
        /// </summary>
        protected abstract bool CheckIfJobIsAlreadyRunning(JobData jobData);
    }
}
