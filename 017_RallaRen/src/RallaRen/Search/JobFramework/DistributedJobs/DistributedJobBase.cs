/*
 * Abstract base for jobs that implement IJob: it holds the injected data-access factory, job data,
 * email sender and the pause, resume and stop request flags. Execute, InfoEmail and ErrorEmail are
 * empty virtual hooks that derived jobs override.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using RallaRen.Search.Jobs;
using DorbeRex.Toolkit.Common;
using System.Timers;
using DorbeRex.Search.Common;
using DorbeRex.Search.Common.DynamicUi;
using DorbeRex.Search.DataAccess;
using DorbeRex.Search.Logging;

namespace RallaRen.Search.JobFramework.DistributedJobs
{
    public abstract class DistributedJobBase : IJob
    {
        public IDalServiceFactory DalFactory { get; set; }
        public JobData JobData { get; set; }
        public ITemplateEmailSender TemplateEmailSender { get; set; }
        public virtual bool PauseRequested { get; set; }

        public virtual bool ResumeRequested { get; set; }
        public virtual bool StopRequested { get; set; }
        
        public List<string> Alerts { get; set; }
        public ReadOnlyCollection<CustomParameter> CustomParameters { get; protected set; }
        public string StatusMessage { get; set; }

        /// <summary>
        /// Alerts and CustomParameters start empty rather than null, so callers can enumerate them
        /// before any are added.
        /// </summary>
        public DistributedJobBase()
        {
            Alerts = new List<string>();
            CustomParameters = new List<CustomParameter>().AsReadOnly();
        }

        public virtual void InfoEmail()
        {
        }

        public bool InfoAlertEnabled
        {
            // Reads the configuration on every access, so DalFactory must be set first; true only
            // when the configured alert level is exactly Info.
            get { return DalFactory.GetConfigurationService().Get().AlertLevel == AlertLevel.Info; }
        }

        public virtual void Execute()
        {
        }

        public virtual void ErrorEmail(string message)
        {
        }

        public bool LoggingEnabled
        {
            // Always false, whatever the configuration says.
            get { return false; }
        }
    }    
}
