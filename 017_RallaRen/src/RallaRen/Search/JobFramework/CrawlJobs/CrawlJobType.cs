namespace RallaRen.Search.JobFramework.CrawlJobs
{
    /// <summary>
    /// Token types for crawl job item queue.
    /// </summary>
    public enum CrawlJobType
    {
        /// <summary>
        /// Full and Incremental appear in both this enum and Mode, but the two enums are separate
        /// types and do not convert to each other.
        /// </summary>
        Full,
        Incremental
    }
}
