/*
 * Job states for display, Scheduled through Skipped, with explicit values 0 to 12;
 * IJobHistoryService.GetDisplayJobStatus returns one.
 */
namespace DorbeRex.Search.DataAccess
{
    public enum DisplayJobStatus
    {
        Scheduled = 0,
        Initializing = 1,
        Running = 2,
        Pausing = 3,
        Paused = 4,
        Stopping = 5,
        Stopped = 6,
        Completed = 7,
        Failed = 8,
        Standby = 9,
        Interrupted = 10,
        Cleaning = 11,
        Skipped = 12
    }
}
