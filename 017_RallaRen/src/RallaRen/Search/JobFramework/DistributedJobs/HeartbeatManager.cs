/*
 * Keeps a service's heartbeat alive on a background thread that starts as soon as the object is
 * constructed. Each round records the heartbeat for serviceId, then refreshes the performance
 * counters with a map from content titles to ids, then sleeps. Stop aborts the thread, and any
 * other unexpected exception ends the loop for good.
 */
using Search.Performance;
using DorbeRex.Search.DataAccess;
using DorbeRex.Search.Logging;
using System;
using System.Collections.Generic;
using System.Threading;

namespace RallaRen.Search.JobFramework.DistributedJobs
{
    public class HeartbeatManager
    {
        private IDistributedJobService distributedJobService;
        private IContentService<ContentItem> contentService;
        private IPerformanceCounterWrapper performanceCounterWrapper;
        private Thread heartbeatManagerThread;
        private IDistributedJobsConfiguration configuration;
        private int serviceId;

        private static readonly ILogger logger =
            LogManager.GetLogger(typeof(HeartbeatManager));

        public HeartbeatManager(
            IDistributedJobService distributedJobService,
            IContentService<ContentItem> contentService,
            IPerformanceCounterWrapper performanceCounterWrapper,
            IDistributedJobsConfiguration configuration,
            int serviceId)
        {
            this.distributedJobService = distributedJobService;
            this.contentService = contentService;
            this.performanceCounterWrapper = performanceCounterWrapper;
            this.configuration = configuration;
            this.serviceId = serviceId;
            heartbeatManagerThread = new Thread(DoWork);
            heartbeatManagerThread.Name = "Heartbeat Manager";
            // A background thread does not keep the process alive when the foreground threads
            // exit.
            heartbeatManagerThread.IsBackground = true;
            heartbeatManagerThread.Start();
        }

        public void Stop()
        {
            heartbeatManagerThread.Abort();
        }

        private void DoWork()
        {
            try
            {
                while (true)
                {
                    distributedJobService.UpdateHeartbeat(serviceId);
                    UpdatePerformanceCounters();
                    // The sleep is the period plus the grace time, in seconds, plus 1 ms. For
                    // example, a period of 30 and a grace time of 10 give 40001 ms.
                    Thread.Sleep(configuration.HertbeatPeriod * 1000 + configuration.HertbeatGraceTime * 1000 + 1);
                }
            }
            catch (ThreadAbortException)
            {
                logger.Warn("Heartbeat Manager is stopped (Service was probably stopped)");
            }
            catch (Exception e)
            {
                // Nothing restarts the loop after this. Counter failures are caught inside
                // UpdatePerformanceCounters, so only heartbeat or configuration errors reach here.
                logger.Fatal("Heartbeat Manager is unexpectedly stopped", e);
            }
        }

        private void UpdatePerformanceCounters()
        {
            try
            {
                Dictionary<string, int> contents = new Dictionary<string, int>();
                foreach (ContentItem contentItem in contentService.GetAll())
                    contents.Add(contentItem.Title, contentItem.Id);
                performanceCounterWrapper.UpdatePerformanceCounters(contents);
            }
            catch (Exception exception)
            {
                logger.Error("Unable to update performance counters", exception);
            }
        }
    }
}
