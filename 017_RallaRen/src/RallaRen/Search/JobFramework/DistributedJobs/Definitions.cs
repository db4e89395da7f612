/*
 * Declares shared contracts for distributed jobs: a fatal-error callback, settings for batch size,
 * Hertbeat timing and thread count, and a full, incremental or purge mode. It also declares a
 * factory that picks a processor for each job item, and a processor that turns one item into new
 * items and exposes a second list apart from its result.
 */
using System;
using System.Collections.Generic;
using DorbeRex.Search.DataAccess;

namespace RallaRen.Search.JobFramework.DistributedJobs
{
    public delegate void FatalErrorDelegate(object sender, Exception ex);

    public interface IDistributedJobsConfiguration
    {
        int NonFolderBatchSize { get; }
        int FolderBatchSize { get; }

        int HertbeatPeriod { get; }
        int HertbeatGraceTime { get; }

        int MaxThreadCount { get; }
    }

    public enum Mode
    {
        Full,
        Incremental,
        Purge
    }

    public interface IItemProcessorFactory
    {
        IItemProcessor GetProcessor(DistributedJobData jobData, DistributedJobItem jobItem,
                                    IDistributedJobService distributedJobService);
    }

    public interface IItemProcessor
    {
        List<DistributedJobItem> Process(DistributedJobItem jobItem);
        List<DistributedJobItem> FailureIndependentItems { get; }
    }
}
