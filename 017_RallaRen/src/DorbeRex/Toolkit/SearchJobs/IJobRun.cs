using DorbeRex.Search.DataAccess;
using System.Collections.Generic;

namespace DorbeRex.Toolkit.SearchJobs
{
    /// <summary>
    /// Interface for job runs.
    /// </summary>
    public interface IJobRun
    {
        /// <summary>
        /// Refreshes the job run e.g. queries up-to-date status.
        /// </summary>
        /// <remarks>Refresh has no impact unless the job run's status is mutable.</remarks>
        void Refresh();

        /// <summary>
        /// Returns a collection of logs for prior runs of the job.
        /// </summary>
        IEnumerable<LogItem> GetLogs();

        /// <summary>
        /// Get the current status of the job run.
        /// </summary>
        /// <remarks>Once obtained, status doesn't change.</remarks>
        JobStatus Status { get; }

        /// <summary>
        /// The schedule parameters this run was set up with.
        /// </summary>
        ScheduleJobParameters Schedule { get; }

        /// <summary>
        /// Holds errors in case the job run fails.
        /// </summary>
        string Alerts { get; }
    }
}
