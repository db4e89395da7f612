/*
 * Declares a processor that turns one crawl job item into a list of crawl job items, and a factory
 * that picks a processor from the job data, the item and a crawl job service.
 */
using System.Collections.Generic;

using RallaRen.Search.Jobs;
using RallaRen.Search.JobFramework.BackgroundTasks;
using DorbeRex.Search.DataAccess;
using DorbeRex.Search.Logging;
using DorbeRex.Search.Service.Interfaces;
using RallaRen.ContentProcessing;
using RallaRen.Search.Common;

namespace RallaRen.Search.JobFramework.CrawlJobs
{
    public interface IItemProcessor
    {
        List<CrawlJobItem> Process(CrawlJobItem jobItem);
        List<CrawlJobItem> FailureIndependentItems { get; }
    }

    public interface IItemProcessorFactory
    {
        IItemProcessor GetProcessor(CrawlJobData jobData, CrawlJobItem jobItem, ICrawlJobService crawlJobService);
    }
}
