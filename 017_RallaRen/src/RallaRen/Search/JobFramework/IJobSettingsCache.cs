using System;
using System.Collections.Generic;

namespace RallaRen.Search.JobFramework
{
    /// <summary>
    /// Holder of Job settings that are stored in the Job Module configuration and SearchSite settings.
    /// </summary>
    public interface IJobSettingsCache
    {
        /// <summary>
        /// URL where crawling is to be invoked.
        /// </summary>
        String CrawlServiceUrl { get; }

        /// <summary>
        /// Gets a mapping from destination ID to maximum number of synchronous threads configured.
        /// </summary>
        Dictionary<int, int> MaxSyncThreadsPerDestination { get; }
    }
}
