/*
 * Lists the three crawl modes: full, incremental and purge.
 */
namespace RallaRen.Search.JobFramework.CrawlJobs
{
    public enum Mode
    {
        Full,
        Incremental,
        Purge
    }
}
