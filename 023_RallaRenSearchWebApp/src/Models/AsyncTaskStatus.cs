namespace RallaRen.Search.WebApp.Models
{
    /// <summary>
    /// Represents the status of an asynchronous <see cref="JobStatus"/>
    /// </summary>
    public enum AsyncTaskStatus
    {
        /// <summary>
        /// The job is running
        /// </summary>
        Running,
        /// <summary>
        /// The job has completed
        /// </summary>
        Completed,
        /// <summary>
        /// There was an error in the job
        /// </summary>
        Error,
        /// <summary>
        /// There are warnings in the job
        /// </summary>
        Warning
    }
}
