namespace DorbeRex.Toolkit.SearchJobs
{
    /// <summary>
    /// Types for job schedule.
    /// </summary>
    public enum ScheduleTypeEnum
    {
        /// <summary>
        /// Daily, Weekly and Monthly are the only schedule kinds.
        /// </summary>
        Daily,
        Weekly,
        Monthly,
    }
}
