using System.Collections.Generic;
using DorbeRex.Search.Common.DynamicUi;
using DorbeRex.Search.DataAccess;
using DorbeRex.Search.Logging;
using System.Collections.ObjectModel;
using System.Linq.Expressions;
using System.Net.Mail;
using System.Net.Mime;
using Quartz;

namespace RallaRen.Search.Jobs
{
    /// <summary>
    /// Contract every scheduled job exposes to the scheduler and administration UI. Stop, pause and
    /// resume are plain settable flags rather than methods, so a running Execute must poll them
    /// itself for a request to take effect. Alerts, CustomParameters, StatusMessage and the logging
    /// and alert switches let callers inspect a job without running it. CustomParameters is
    /// read-only to callers, while DalFactory, JobData and TemplateEmailSender are settable so the
    /// host can inject them before Execute. InfoEmail takes no message, so its content must come
    /// from the job's own state, such as Alerts or StatusMessage, whereas ErrorEmail receives the
    /// failure text from the caller.
    /// </summary>
    public interface IJob
    {
        /// <summary>
        /// Gets or sets the dal service factory.
        /// </summary>
        /// <value>The dal service factory.</value>
        IDalServiceFactory DalFactory { get; set; }

        /// <summary>
        /// Gets or sets the job data.
        /// </summary>
        /// <value>The job data.</value>
        JobData JobData { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether [stop requested].
        /// </summary>
        /// <value><c>true</c> if [stop requested]; otherwise, <c>false</c>.</value>
        bool StopRequested { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether [pause requested].
        /// </summary>
        /// <value><c>true</c> if [pause requested]; otherwise, <c>false</c>.</value>
        bool PauseRequested { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether [resume requested].
        /// </summary>
        /// <value><c>true</c> if [resume requested]; otherwise, <c>false</c>.</value>
        bool ResumeRequested { get; set; }

        /// <summary>
        /// Gets or sets the alerts.
        /// </summary>
        /// <value>The alerts.</value>
        List<string> Alerts { get; set; }

        /// <summary>
        /// Execute this Job
        /// </summary>
        void Execute();

        /// <summary>
        /// Sends an info email alert
        /// </summary>
        void InfoEmail();

        /// <summary>
        /// Sends an error email alert
        /// </summary>
        /// <param name="message">The message.</param>
        void ErrorEmail(string message);

        /// <summary>
        /// Gets the custom parameters.
        /// </summary>
        /// <value>The custom parameters.</value>
        ReadOnlyCollection<CustomParameter> CustomParameters { get; }

        /// <summary>
        /// Gets the status message.
        /// </summary>
        /// <value>The status message.</value>
        string StatusMessage { get; }

        /// <summary>
        /// Gets a value indicating whether [logging enabled].
        /// </summary>
        /// <value><c>true</c> if [logging enabled]; otherwise, <c>false</c>.</value>
        bool LoggingEnabled { get; }

        /// <summary>
        /// Gets a value indicating whether [info alert enabled].
        /// </summary>
        /// <value><c>true</c> if [info alert enabled]; otherwise, <c>false</c>.</value>
        bool InfoAlertEnabled { get; }

        /// <summary>
        /// Gets or sets the template email sender.
        /// </summary>
        /// <value>The template email sender.</value>
        ITemplateEmailSender TemplateEmailSender { get; set; }
    }
}
