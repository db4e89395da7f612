using DorbeRex.Search.DataAccess;
using System.Collections.Generic;

namespace RallaRen.Search.Jobs
{
    /// <summary>
    /// Job operations split by key type. Definition-level calls take the string job id, while stop,
    /// pause and resume act on one run through its int history id.
    /// </summary>
    public interface IJobEngine
    {
        /// <summary>
        /// Looks up one job by its definition id, which is not the history id.
        /// </summary>
        JobData GetJob(string jobId);
        /// <summary>
        /// Gets the JobData instances of all jobs.
        /// </summary>
        /// <returns>Collection of JobData instances</returns>
        ICollection<JobData> GetJobs();

        /// <summary>
        /// Inserts a new job (or fails if a job with the same name exists).
        /// </summary>
        /// <param name="job">Initialized JobStartOptions instance</param>
        /// <returns>The job Id</returns>
        string AddJob(JobStartOptions job);

        /// <summary>
        /// Updates the job in the scheduler and its entry in the DB.
        /// </summary>
        /// <param name="jobId">Job id. Not the same as the JobHistoryId Id</param>
        /// <param name="job">Initialized JobStartOptions instance</param>
        void UpdateJob(string jobId, JobStartOptions job);

        /// <summary>
        /// Removes the job from scheduler and delete from the Job table.
        /// </summary>
        /// <param name="jobId">Job id. Not the same as the JobHistoryId Id</param>
        void RemoveJob(string jobId);

        /// <summary>
        /// Stops a running job. Current execution is completed.
        /// </summary>
        /// <param name="jobHistoryId">The history Id of the job to stop</param>
        void StopJob(int jobHistoryId);
        
        /// <summary>
        /// Disables the job
        /// </summary>
        /// <param name="jobId">Job id. Not the same as the JobHistoryId Id</param>
        void DisableJob(string jobId);

        /// <summary>
        /// Enables the job
        /// </summary>
        /// <param name="jobId">Job id. Not the same as the JobHistoryId Id</param>
        void EnableJob(string jobId);

        /// <summary>
        /// Pauses the job. 
        /// </summary>
        /// <param name="jobHistoryId">The Id of the log entry corresponding to the job. Not the same as the job key.</param>
        void PauseJob(int jobHistoryId);
        
        /// <summary>
        /// Resumes the job.
        /// </summary>
        /// <param name="jobHistoryId">The Id of the log entry corresponding to the job. Not the same as the job key.</param>
        void ResumeJob(int jobHistoryId);
    }

}
