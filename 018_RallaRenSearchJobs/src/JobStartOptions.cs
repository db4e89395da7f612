using DorbeRex.Search.Logging;
using System.Collections.Generic;

namespace RallaRen.Search.Jobs
{
    /// <summary>
    /// Options a job is submitted with. The collections start empty so callers can add to them
    /// directly.
    /// </summary>
    public class JobStartOptions
    {
        public JobStartOptions()
        {
            // EmailAddresses has a private setter, so callers can only add to or clear this list,
            // never replace it.
            EmailAddresses = new List<string>();
            // Keys compare with the default string comparer, so they are case-sensitive, and
            // setting the same key again overwrites the earlier value.
            CustomParameters = new Dictionary<string, object>();
        }
        /// <summary>
        /// Title of the job for display in the UI.
        /// </summary>
        public string Title { get; set; }

        /// <summary>
        /// Use this to update properties of the job definition in Job table.
        /// </summary>
        /// <remarks>
        /// Custom names should not start with CLR_. This prefix is reserved for CLR jobs.
        /// </remarks>
        public int JobDefinitionId { get; set; }

        /// <summary>
        /// If the object is acting on a parent item, this parameter represents the Id of the parent item.
        /// </summary>
        public int? ParentItemId { get; set; }

        /// <summary>
        /// Defines the level of detail (noisiness) logs will have.
        /// </summary>
        /// <remarks>
        /// This value can override the log level from job definition if available.
        /// </remarks>
        public LogLevel LogLevel { get; set; }

        /// <summary>
        /// Generic dictionary used to pass parameters to the job if the job supports additional parameters.
        /// </summary>
        public Dictionary<string, object> CustomParameters { get; set; }

        /// <summary>
        /// List of email addresses to send email to at the end of the job run.
        /// </summary>
        public List<string> EmailAddresses { get; private set; }

        /// <summary>
        /// The work schedule for the job. Null means to run the job once now. Otherwise, follow the schedule defined in the schedule. Reload the job (delete it then create it again) if the schedule definition changes.
        /// </summary>
        public JobWorkSchedule Schedule { get; set; }
    }
}
