/*
 * Holds the per-run state of a distributed job around a shared JobData. Id, Name, UniqueId and
 * Recovering are read through from that JobData on each access, so they reflect later changes to
 * it. Thread, pause, batch, connection and service settings are plain settable properties.
 * DestinationId is fixed at construction, while ContentId can be reassigned.
 */
using RallaRen.Search.Jobs;
using Microsoft.Data.SqlClient;
using DorbeRex.Search.Common.DynamicUi;
using DorbeRex.Search.DataAccess;
using DorbeRex.Search.Logging;
using DorbeRex.Search.Service.Interfaces;
using SyncToken = DorbeRex.Search.Service.Interfaces.V4.SyncToken;
using DorbeRex.Toolkit.Common;
using System.Threading;

namespace RallaRen.Search.JobFramework.DistributedJobs
{
    public class DistributedJobData
    {
        /// <summary>
        /// contentId is stored in ContentId, which can also be set later through its
        /// property.
        /// </summary>
        public DistributedJobData(JobData jobData, IItemProcessorFactory itemProcessorFactory, int contentId, int destinationId)
        {
            _jobData = jobData;
            ItemProcessorFactory = itemProcessorFactory;
            ContentId = contentId;
            this.destinationId = destinationId;
        }

        /// <summary>
        /// Created unsignalled, so any wait on it blocks until something calls Set.
        /// </summary>
        public ManualResetEvent JobFinished = new ManualResetEvent(false);
        public Thread QuartzJobThread { get; set; }
        /// <summary>
        /// Reads JobHistoryId.Value directly, with no check for a missing value.
        /// </summary>
        public int Id => _jobData.JobHistoryId.Value;
        public int MaxThreadCount { get; set; }
        public bool IsWaiting { get; set; }
        public bool IsPaused { get; set; }
        public string Name => _jobData.Name;
        public int DestinationId => destinationId;
        public int ContentId { get; set; }
        public JobData SharedData => _jobData;
        public IItemProcessorFactory ItemProcessorFactory { get; }
        public bool Recovering => _jobData.Recovering;
        public int FolderBatchSize { get; set; }
        public DatabaseConnectionItem CacheDbConnectionItem { get; set; }
        public IDistributedJobService DistributedJobService { get; set; }
        public SyncToken FailedPage { get; set; }
        /// <summary>
        /// True only when this instance is a DestinationSyncDistributedJobData whose SyncMode is
        /// Incremental; every other type of job data gives false.
        /// </summary>
        public bool IsIncremental => this is DestinationSyncDistributedJobData @event && @event.SyncMode == Mode.Incremental;

        public LoggingContext LoggingContext { get; set; } 
        public string UniqueId => _jobData.Id;
        private JobData _jobData;
        private int destinationId;
        public bool ShouldExecuteGlobalJobFinishedHandler { get; set; }
    }
}
