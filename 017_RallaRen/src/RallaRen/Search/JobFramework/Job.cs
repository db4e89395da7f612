using RallaRen.Search.Jobs;
using DorbeRex.Search.Common.DynamicUi;
using DorbeRex.Search.DataAccess;
using DorbeRex.Search.Logging;
using System;
using System.Threading;
using RallaRen.Search.JobFramework.NotificationModels;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using LogManager = DorbeRex.Search.Logging.LogManager;
using ILogger = DorbeRex.Search.Logging.ILogger;

namespace RallaRen.Search.JobFramework
{
    /// <summary>
    /// Base for runnable jobs. The monitoring thread drives Stop, Pause, Resume and Interrupt,
    /// while Execute runs on the job's own thread.
    /// </summary>
    public abstract class Job
    {
        protected readonly IDalServiceFactory _dalServiceFactory;

        private static readonly ILogger _logger = LogManager.GetLogger(typeof(Job));

        protected CancellationTokenSource _cancellationTokenSource;

        protected ConfigurationItem _configurationItem;

        private readonly bool _defaultHeartBeatHandling;

        /// <summary>
        /// Set once by Interrupt and never cleared in this class.
        /// </summary>
        protected bool _interrupted { get; set; }

        public abstract void Execute();

        /// <summary>
        /// Starts unset. Pausing implementations block on it, and Stop, Interrupt and Resume set it
        /// to release them. Nothing here resets it, so later waits return at once until something
        /// resets it.
        /// </summary>
        protected readonly ManualResetEvent _pauseEndedEvent = new ManualResetEvent(false);

        public Job(IDalServiceFactory dalServiceFactory, bool defaultHeartBeatHandling)
        {
            CustomParameters = new ReadOnlyCollection<CustomParameter>(new List<CustomParameter>());

            _dalServiceFactory = dalServiceFactory;
            _defaultHeartBeatHandling = defaultHeartBeatHandling;
            _cancellationTokenSource = new CancellationTokenSource();
            // Without a factory the configuration stays null, and Run and ErrorEmail would then
            // throw when they read it.
            _configurationItem = _dalServiceFactory?.GetConfigurationService().Get();
        }

        public ITemplateEmailSender TemplateEmailSender { get; set; }

        public JobData JobData { get; set; }

        public JobStatus Status { get; set; }

        public DateTime HeartBeat { get; set; }

        public DateTime? InitEndTime { get; set; }

        public bool Interrupted
        {
            get { return _interrupted; }
        }

        /// <summary>
        /// Indicates whether this job implementation does logging itself through the job logger or not.
        /// If it's false, LoggingView logger is used to log any messages related to this job.
        /// </summary>
        public virtual bool LoggingEnabled
        {
            get { return true; }
        }

        public string StatusMessage { get; protected set; }

        public virtual void InfoEmail()
        {
            // default: no op
        }

        public virtual void ErrorEmail(string message)
        {
            var jobTitle = JobData.StartOptions.Title;
            var errorDetails = message;
            var statusMessage = StatusMessage;
            // Requires JobHistoryId to have a value, otherwise .Value throws.
            var jobLogUrl = _configurationItem.AdminSitePublicUrl + "#logs/Job-" + JobData.JobHistoryId.Value;

            var emailInformation = new TaskExceptionEmail(jobTitle, statusMessage, errorDetails, jobLogUrl);
            TemplateEmailSender.SendEmail("TaskExceptionTemplate.cshtml", emailInformation, JobData.StartOptions.EmailAddresses);
        }

        /// <summary>
        /// This is a set of parameter objects to uniquely describe a job start form.
        /// </summary>
        public ReadOnlyCollection<CustomParameter> CustomParameters { get; protected set; }

        /// <summary>
        /// This is a data structure to encapsulate the parameter name-value pairs.
        /// </summary>
        public Dictionary<string, object> CustomParameterValues => JobData.StartOptions.CustomParameters;

        public LogLevel CurrentLogLevel => JobData.StartOptions.LogLevel;

        public void Interrupt()
        {
            _logger.Info("Interrupting Job");
            _interrupted = true;

            // Release any threads halted by the wait handle
            _pauseEndedEvent.Set();
            // The event is set before cancelling, so a paused thread wakes up and then sees the
            // cancellation.
            _cancellationTokenSource.Cancel();
        }

        public void Stop()
        {
            _logger.Info("Stopping Job");
            Status = JobStatus.Stopped;

            // Release any threads halted by the wait handle so should terminate
            _pauseEndedEvent.Set();
            _cancellationTokenSource.Cancel();
        }

        public void Pause()
        {
            _logger.Info("Pausing Job");
            Status = JobStatus.Paused;
            // Cancellation signals running work to stop for the pause. Resume must install a new
            // source, because a cancelled source cannot be reused.
            _cancellationTokenSource.Cancel();
        }

        public void Resume()
        {
            _logger.Info("Resuming Job");
            // The new source replaces the cancelled one; code that captured the old token still
            // sees it as cancelled.
            _cancellationTokenSource = new CancellationTokenSource();
            Status = JobStatus.Running;

            // If there were any jobs paused, release them
            _pauseEndedEvent.Set();
        }

        public virtual bool CanBeStarted(string jobId, out string reason)
        {
            reason = null;
            return true;
        }

        public void Run()
        {
            try
            {
                if (_defaultHeartBeatHandling)
                {
                    // Refreshes HeartBeat every second while Execute runs. Disposing the timer
                    // stops updates once Execute returns or throws.
                    using (new Timer(state =>
                                     {
                                         HeartBeat = DateTime.UtcNow;
                                     }, null, 0, 1000))
                    {
                        Execute();
                    }
                }
                else
                {
                    Execute();
                }

                // Send a notification about the job
                if (!string.IsNullOrWhiteSpace(_configurationItem.SmtpServerAddress) &&
                    _configurationItem.AlertLevel == AlertLevel.Info)
                {
                    // Success emails go out only with SMTP configured and the alert level set to
                    // Info. Error emails need only SMTP.
                    InfoEmail();
                }
            }
            catch (Exception ex)
            {
                // Send a notification about the error to the client, but also let the job engine log the error
                if (!string.IsNullOrWhiteSpace(_configurationItem.SmtpServerAddress))
                    ErrorEmail(string.Format("Job '{0}' failed; Error details: {1}.", JobData.StartOptions.Title, ex));

                // Rethrow preserves the stack so the job engine still records the failure after
                // the email is sent.
                throw;
            }
        }
    }

    public class JobCancelledException : ApplicationException
    {
        // Constructor
        public JobCancelledException()
        {
        }
    }
}
