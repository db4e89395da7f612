namespace RallaRen.Search.Jobs.Quartz
{
    public class DistributedQuartzJob : QuartzJobBase
    {
        /// <summary>
        /// Always reports not running, so every run proceeds to execute.
        /// </summary>
        protected override bool CheckIfJobIsAlreadyRunning(JobData jobData)
        {
            // Do nothing here as this mechanism is thread-based.
            return false;
        }
    }
}
