/*
 * Job history store, queryable, with latest entries per job id or content source. It lists running
 * or started jobs per scope and active jobs, maps ids to statuses, and updates heartbeats. It also
 * issues stop, pause and resume commands, records phase start and end times, and deletes by age.
 */
using System;
using System.Collections.Generic;

namespace DorbeRex.Search.DataAccess
{
    public interface IJobHistoryService : IQueryableDalService<JobHistoryItem>
    {
        JobHistoryItem GetLatest(string jobId);

        JobHistoryItem GetLatestNotSkipped(string jobId);

        JobHistoryItem GetLatestCompletedCrawlEntry(int contentSourceId);

        int Delete(TimeSpan maxAge);

        ICollection<JobHistoryItem> GetRunningJobsForScope(string id);

        ICollection<JobHistoryItem> GetStartedJobsForScope(string id);

        IEnumerable<JobHistoryItem> GetActiveJobs();

        /// <summary>
        /// Maps each requested job history id to its JobStatus in one call.
        /// </summary>
        Dictionary<int, JobStatus> GetJobStatuses(IEnumerable<int> jobHistoryIds);

        /// <summary>
        /// Takes job history ids mapped to heartbeat times, so many jobs update in one call.
        /// </summary>
        void UpdateHeartBeats(Dictionary<int, DateTime> HeartBeats);

        void StopJob(int jobHistoryId);

        void PauseJob(int jobHistoryId);

        void ResumeJob(int jobHistoryId);

        void SetInitEndTime(int jobHistoryId, DateTime initEndTime);

        void SetCleanupStartTime(int jobHistoryId, DateTime cleanupStartTime);

        /// <summary>
        /// Derives a DisplayJobStatus from an item plus an int time since its last heartbeat.
        /// </summary>
        DisplayJobStatus GetDisplayJobStatus(JobHistoryItem jobHistoryItem, int timeSinceLastHeartBeat);

        /// <summary>
        /// Takes the ids of jobs still running, as a list.
        /// </summary>
        void UpdateUnhandledInterruptedJobs(List<int> runningJobHistoryIds);
    }
}
