/*
 * Provides the shared run loop and state for jobs. Execute calls the subclass's OnExecute. A false
 * result becomes a JobAbortException if CheckStop reports a stop, or an InvalidOperationException
 * otherwise. Only the abort is caught here, and it is turned into StatusMessage. CheckStop reads
 * JobData's status at most once every 16 seconds, guarded by lockObj, while CurrentStatus is read
 * and written under lockObj2. ErrorEmail builds a task exception email from JobData, StatusMessage
 * and the configuration service, and sends it through TemplateEmailSender.
 */
using RallaRen.Search.Jobs;
using DorbeRex.Search.Common.DynamicUi;
using DorbeRex.Search.DataAccess;
using DorbeRex.Search.Logging;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using RallaRen.Search.JobFramework;
using RallaRen.Search.JobFramework.NotificationModels;

namespace DorbeRex.Search.Common
{
    public abstract class JobBase : IJob
    {
        public string Data;
        public int JobId;
        public int JobCount;
        public string JobFullName;
        public string CurrentServer;
        protected internal Hashtable Properties;
        public const string LISTJOBS = "DorbeRex Jobs";
        public const string CONTENTLIST = "DorbeRex Content";


        public string CurrentStatus = "";
        public bool ErrorSent = false;
        public bool RunNow = false;
        public object StopObject = new object();
        /// <summary>
        /// Time of the last status poll in CheckStop; because it starts at construction time, calls
        /// in the first 16 seconds return StopRequested without reading JobData.
        /// </summary>
        public DateTime StopUpdate = DateTime.Now;

        protected abstract bool OnExecute();
        protected object lockObj = new object();
        protected object lockObj2 = new object(); // locks when set or get status
        private readonly ILogger _logger = LogManager.GetLogger(typeof(JobBase));

        public JobBase()
        {
            Alerts = new List<string>();
            CustomParameters = new List<CustomParameter>().AsReadOnly();
        }

        public List<string> Alerts { get; set; }

        public JobData JobData { get; set; }

        /// <summary>
        /// Reads through JobData.StartOptions, so JobData must be assigned before this or
        /// CustomParameterValues is used.
        /// </summary>
        public Search.Logging.LogLevel CurrentLogLevel => JobData.StartOptions.LogLevel;

        public IDalServiceFactory DalFactory { get; set; }

        public bool StopRequested { get; set; }

        public bool PauseRequested { get; set; }

        public bool ResumeRequested { get; set; }

        public ReadOnlyCollection<CustomParameter> CustomParameters { get; protected set; }

        public Dictionary<string, object> CustomParameterValues => JobData.StartOptions.CustomParameters;

        public string StatusMessage { get; protected set; }

        public ITemplateEmailSender TemplateEmailSender { get; set; }

        public void Execute()
        {
            try
            {
                _logger.Debug("Job execution started for job '{0}'. ", GetType().FullName);

                // A false result is classified by CheckStop; the InvalidOperationException is not
                // caught below and reaches the caller of Execute.
                if (!OnExecute())
                {
                    if (CheckStop())
                    {
                        throw new JobAbortException();
                    }
                    throw new InvalidOperationException("Job execution failed");
                }
            }
            catch (JobAbortException ex)
            {
                _logger.Debug("Job abort detected: ", ex);
                _logger.Info("Job has been aborted.");
                StatusMessage = ex.Message + ".";
            }
        }

        protected bool CheckStop() //check if job need to stop
        {
            // RunNow disables stop detection entirely, so such a job never aborts through
            // CheckStop.
            if (RunNow)
                return false;

            lock (lockObj)
            {
                // Throttle: if fewer than 16 seconds have passed since the last poll, or a stop is
                // already requested, the current flag is returned. Example: last poll at 10:00:00
                // and a call at 10:00:10 gives 10 < 16, so JobData is not read.
                if ((new TimeSpan(System.DateTime.Now.Ticks - StopUpdate.Ticks).TotalSeconds < 16) | StopRequested)
                    return StopRequested;

                // The poll time is refreshed first, so the next 16 seconds skip polling whatever
                // is found here.
                StopUpdate = System.DateTime.Now;
                JobData JobDataFresh = JobData;
                // A missing JobData counts as a stop; the flag set here is reported as true by the
                // next call, since this call falls through to return false.
                if (JobDataFresh == null || JobDataFresh.Status == JobStatus.Stopping)
                {
                    StopRequested = true;
                }

            }
            return false;
        }

        public void SetStat(string stat)
        {
            lock (lockObj2)
            {
                CurrentStatus = stat;
            }
        }

        public string GetStat()
        {
            string result;
            lock (lockObj2)
            {
                // Reads under the same lock as SetStat and returns a separate string instance.
                result = string.Copy(CurrentStatus);
            }

            return result;
        }
        /// <summary>
        /// Queries the configuration service on every access rather than caching the alert level.
        /// </summary>
        public bool InfoAlertEnabled => DalFactory.GetConfigurationService().Get().AlertLevel == AlertLevel.Info;

        public virtual void InfoEmail()
        {

        }

        public virtual void ErrorEmail(string message)
        {
            var configService = DalFactory.GetConfigurationService();
            var taskName = JobData.StartOptions.Title;
            var errorMessage = message;
            var lastStatus = StatusMessage;
            // JobHistoryId.Value throws if the history id has no value, so the job must have a
            // history record before this is called.
            var linkToLog = $"{configService.Get().AdminSitePublicUrl}#logs/Job-{JobData.JobHistoryId.Value}";
            var taskExceptionEmail = new TaskExceptionEmail(taskName, lastStatus, errorMessage, linkToLog);
            TemplateEmailSender.SendEmail("TaskExceptionTemplate.cshtml", taskExceptionEmail, JobData.StartOptions.EmailAddresses);
        }

        public bool LoggingEnabled => true;
    }
}
