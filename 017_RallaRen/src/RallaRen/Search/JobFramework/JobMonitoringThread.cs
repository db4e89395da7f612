/*
 * Runs two endless background loops that tie the jobs running in this process to the shared
 * database. Every four seconds DoWork copies the registered jobs under a lock, writes heartbeats
 * for jobs that are not paused, and applies Stop, Pause or Resume from the statuses stored in the
 * database. It also stamps the local job service's heartbeat, recomputes the crawl service URL and
 * the per-destination thread limits, and reports the jobs the engine sees as running.
 * DoCriticalWork only refreshes the scheduler check-in time, on its own four-second beat.
 */
using DorbeRex.Search.DataAccess;
using DorbeRex.Search.Logging;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Threading;
using RallaRen.Search.Jobs;
using RallaRen.Search.JobFramework.NotificationModels;
using LogManager = DorbeRex.Search.Logging.LogManager;
using ILogger = DorbeRex.Search.Logging.ILogger;

namespace RallaRen.Search.JobFramework
{
    public class JobMonitoringThread : IJobSettingsCache
    {
        private static readonly ILogger _logger = LogManager.GetLogger(typeof(JobMonitoringThread));

        private readonly IDalServiceFactory _dalServiceFactory;

        /// <summary>
        /// Register, Unregister and InterruptJobs lock this dictionary, and DoWork copies it under
        /// the lock.
        /// </summary>
        private Dictionary<int, Job> _runningJobs = new Dictionary<int, Job>();

        private IJobEngine _jobEngine;

        public static JobMonitoringThread Instance { get; private set; }

        public string CrawlServiceUrl { get; private set; }

        public Dictionary<int, int> MaxSyncThreadsPerDestination { get; private set; }

        string _schedulerInstanceId;

        /// <summary>
        /// Private, so Create is the only way in; the fields both loops read are set before either
        /// thread starts.
        /// </summary>
        private JobMonitoringThread(IDalServiceFactory dalServiceFactory, string schedulerInstanceId, IJobEngine jobEngine)
        {
            _schedulerInstanceId = schedulerInstanceId;
            _dalServiceFactory = dalServiceFactory;
            _jobEngine = jobEngine;

            // Background threads end with the process instead of keeping it alive.
            var thread = new Thread(DoWork)
            {
                IsBackground = true
            };
            thread.Start();

            Thread criticalWorkThread = new Thread(DoCriticalWork)
            {
                IsBackground = true
            };
            criticalWorkThread.Start();
        }

        /// <summary>
        /// Each call builds a new instance with its own two loops and points Instance at it.
        /// </summary>
        public static void Create(IDalServiceFactory dalServiceFactory, string schedulerInstanceId, IJobEngine jobEngine)
        {
            Instance = new JobMonitoringThread(dalServiceFactory, schedulerInstanceId, jobEngine);
        }

        private void DoWork()
        {
            var jobHistoryService = _dalServiceFactory.GetJobHistoryService();
            var destinationSvc = _dalServiceFactory.GetDestinationService();
            var svc = _dalServiceFactory.GetJobServiceService();
            var configurationService = _dalServiceFactory.GetConfigurationService();

            while (true)
            {
                try
                {
                    // Set at the start of every cycle, so the limits are refreshed even if a later
                    // step fails.
                    MaxSyncThreadsPerDestination = destinationSvc.GetMaxSyncThreads();

                    Dictionary<int, Job> runningJobs;
                    lock (_runningJobs)
                    {
                        // Working on a copy keeps the lock short, so registering and unregistering
                        // are not held up by database calls; jobs added or removed meanwhile are
                        // seen next cycle.
                        runningJobs = new Dictionary<int, Job>(_runningJobs);
                    }

                    if (runningJobs.Count > 0)
                    {
                        // Update heartbeat on any running jobs
                        var heartBeats = runningJobs.Where(kvp => kvp.Value.Status != JobStatus.Paused).ToDictionary(kvp => kvp.Key, kvp => kvp.Value.HeartBeat);

                        // Paused jobs were left out above, so their stored heartbeat stops moving;
                        // the call is skipped when every job is paused.
                        if (heartBeats.Count > 0)
                            jobHistoryService.UpdateHeartBeats(heartBeats);

                        // Handle any job status changes
                        Dictionary<int, JobStatus> statusUpdates = jobHistoryService.GetJobStatuses(runningJobs.Keys);
                        // Only changes are applied: Stopped or Paused act when the job is not
                        // already in that state, and Running resumes only a paused job, so the
                        // same status repeated each cycle does nothing.
                        foreach (var kvp in statusUpdates)
                        {
                            // Jobs are looked up in the copy taken at the start of this cycle.
                            var job = runningJobs[kvp.Key];

                            // Stop / Pause / Resume the job
                            if (kvp.Value == JobStatus.Stopped && job.Status != JobStatus.Stopped)
                                job.Stop();
                            else if (kvp.Value == JobStatus.Paused && job.Status != JobStatus.Paused)
                                job.Pause();
                            else if (kvp.Value == JobStatus.Running && job.Status == JobStatus.Paused)
                                job.Resume();
                        }
                    }

                    // Update the job services heartbeat
                    var js = svc.GetAll().Where(service=>IsUrlHostLocal(service.AdminUrl)).First();
                    // Goes to the job service whose admin URL resolves to this machine; with no
                    // match First throws, the catch logs it, and the rest of the cycle is skipped.
                    js.HeartBeat = DateTime.UtcNow;
                    svc.Save(js);

                    // Default jobservice data (QuartzSchedulerUrl)
                    string crawlServiceUrl = null;
                    var loadbal = configurationService.GetLoadBalancedUrl();

                    // A configured load-balanced URL takes precedence over this machine's admin
                    // URL.
                    if (!String.IsNullOrEmpty(loadbal))
                    {
                        crawlServiceUrl = loadbal.TrimEnd('/');
                    }
                    else
                    {
                        crawlServiceUrl = js.AdminUrl.Trim().TrimEnd('/');
                    }

                    // The trailing slash is trimmed first, so a base with or without one gives the
                    // same URL with a single slash before the path.
                    CrawlServiceUrl = crawlServiceUrl + "/CrawlService/api/crawlapi/processitem";

                    //tidy unhandled interrupted jobs

                    List<int> unhandledInterruptedJobIds = _jobEngine.GetJobs().Where(job=>job.Status == JobStatus.Running).Select(job=>job.JobHistoryId.Value).ToList();
                    // Passes the history ids of every job the engine currently lists as Running.
                    jobHistoryService.UpdateUnhandledInterruptedJobs(unhandledInterruptedJobIds);
                }
                catch (Exception x)
                {
                    _logger.Error("Failed to do some monitoring related tasks", x);
                }

                // The four seconds count from the end of the work, so a slow cycle stretches the
                // interval.
                Thread.Sleep(4 * 1000);
            }
        }

        private void DoCriticalWork()
        {
            var svc = _dalServiceFactory.GetJobServiceService();
            while (true)
            {
                var sw = Stopwatch.StartNew();
                try
                {
                    svc.UpdateSchedulerCheckinTime(_schedulerInstanceId);
                }
                catch (Exception x)
                {
                    _logger.Error("Failed to update scheduler check-in time for Quartz", x);
                }

                // Subtracts the time the call took to keep a four-second beat: a 1500 ms call
                // sleeps 2500 ms, and one over 4000 ms starts the next cycle at once.
                var timeToSleep = 4 * 1000 - (int)sw.ElapsedMilliseconds;
                if (timeToSleep > 0) Thread.Sleep(timeToSleep);
            }
        }

        /// <summary>
        /// True when any address the URL's host resolves to is one of this machine's addresses; a
        /// malformed URL or a failed DNS lookup gives false.
        /// </summary>
        public static bool IsUrlHostLocal(string url)
        {
            try
            {
                var uri = new Uri(url);
                var host = uri.Host;
                var hostIPs = Dns.GetHostAddresses(host);
                var localAddresses = Dns.GetHostAddresses(Dns.GetHostName());
                    return hostIPs
                        .Any(hostIp => localAddresses 
                            .Any(localIp => localIp.Equals(hostIp)));
            }
            catch
            {
                // ignored
            }
            return false;
        }

        public void RegisterJob(Job job)
        {
            // The cast throws when the job has no history id, and Add throws if that id is already
            // registered.
            var jobHistoryId = (int)job.JobData.JobHistoryId;
            _logger.Info($"Registering job with id {jobHistoryId}");
            lock (_runningJobs)
            {
                _runningJobs.Add(jobHistoryId, job);
            }
        }

        public void UnregisterJob(int jobHistoryId)
        {
            lock (_runningJobs)
            {
                _runningJobs.Remove(jobHistoryId);
            }
        }

        /// <summary>
        /// Each job sets its interrupted flag, releases threads waiting on its pause event and
        /// cancels its token, all while the lock is held.
        /// </summary>
        public void InterruptJobs()
        {
            lock (_runningJobs)
            {
                foreach (var job in _runningJobs.Values)
                    job.Interrupt();
            }
        }
    }
}
