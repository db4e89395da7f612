using Quartz;
using DorbeRex.Search.DataAccess;
using System;

namespace RallaRen.Search.Jobs
{
    /// <summary>
    /// A job's data as read back from the engine. Id keys the job definition, while JobHistoryId
    /// keys the run log entry, so the two must never be swapped.
    /// </summary>
    public class JobData
    {
        /// <summary>
        /// Represents a job defined by a user and persisted in the Job table.
        /// </summary>
        public JobData()
        {
            // Created here so callers can set StartOptions members on a new instance without a
            // null check first.
            StartOptions = new JobStartOptions();
        }

        /// <summary>
        /// Start options when the job was submitted.
        /// </summary>
        public JobStartOptions StartOptions { get; set; }

        /// <summary>
        /// Unique indeitifeir for the job.
        /// </summary>
        /// <remarks>Not the same as JobHistoryId.</remarks>
        public string Id { get; set; }

        /// <summary>
        /// Id of the connected history entry where the job's logs are saved.
        /// </summary>
        public int? JobHistoryId { get; set; }

        /// <summary>
        /// The live status of the job. NoState if the job has never been executed. May return NoState whnen the job is running if a connection couldn't be established with the scheduling engine.
        /// </summary>
        public JobStatus Status { get; set; }

        /// <summary>
        /// The displayable version of the status property.
        /// </summary>
        public DisplayJobStatus DisplayStatus { get; set; }

        /// <summary>
        /// Time of the next run of the job. Null if the job has no next run.
        /// </summary>
        public DateTime? NextRun { get; set; }

        /// <summary>
        /// The clear (English) format of the schedule.
        /// </summary>
        public string ScheduleDescription { get; set; }

        /// <summary>
        /// The scheduler connected to the job (used internally)
        /// </summary>
        public IScheduler Scheduler { get; set; }

        /// <summary>
        /// Enabled true means that the job if enabled and can be run.
        /// </summary>
        public bool Enabled { get; set; }
        /// <summary>
        /// True if the job is recovering trigger misfires. Execution times are affected when this flag is true.
        /// </summary>
        public bool Recovering { get; set; }

        /// <summary>
        /// Name of the job definition or title that were supplied when creating the job. Do not rely on title for items that can be duplicated.
        /// </summary>
        public string Name { get; set; }
    }
}
