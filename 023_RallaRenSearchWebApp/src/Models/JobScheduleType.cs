namespace RallaRen.Search.WebApp.Models
{
    /// <summary>
    /// Represents whether the job will be execute only once or in a schedule.
    /// </summary>
    public enum JobScheduleType
    {
        /// <summary>
        /// This job executes once.
        /// </summary>
        OneTime = 0,
        /// <summary>
        /// This job is a scheduled job.
        /// </summary>
        Scheduled = 1,
        None = 2
    }
}
