/*
 * Represents one scheduled run as a snapshot of its JobData and latest JobHistoryItem. Status,
 * title and times are read from those snapshots, and Refresh reloads both from the job engine and
 * history service. The control methods forward to the job engine using the run's history id.
 */
using System;
using System.Collections.Generic;
using RallaRen.Search.Jobs;
using DorbeRex.Search.DataAccess;

namespace DorbeRex.Toolkit.SearchJobs
{
    internal sealed class JobRun : IJobRun
    {
        private readonly ISearchJobsContext _context;
        private JobData _jobItem;
        private JobHistoryItem _jobHistoryItem;

        public JobRun(JobData jobItem, JobHistoryItem jobHistoryItem, ISearchJobsContext context)
        {
            _jobItem = jobItem;
            _context = context;
            _jobHistoryItem = jobHistoryItem;
        }

        /// <summary>
        /// Reloads by the ids already held, so it needs a non-null history entry. Join in
        /// JobTaskBase calls this between polls.
        /// </summary>
        public void Refresh()
        {
            _jobItem =  _context.JobService.GetJob(_jobItem.Id);
            _jobHistoryItem = _context.DalServiceFactory.GetJobHistoryService().Get(_jobHistoryItem.Id);
        }

        public void Stop()
        {
            // JobHistoryId.Value throws InvalidOperationException if the job has no history id
            // yet; Pause and Resume share this precondition.
            _context.JobService.StopJob(_jobItem.JobHistoryId.Value);
        }

        public void Remove()
        {
            var job = _context.JobService.GetJob(_jobItem.Id);
            // The job is removed from the engine first; its log entries are purged only when the
            // context has a log service.
            _context.JobService.RemoveJob(_jobItem.Id);
            if (_context.LogService != null)
            { 
                // The job id is a string and must parse as an integer here, or Convert.ToInt32
                // throws FormatException.
                _context.LogService.PurgeJobLog(Convert.ToInt32(_jobItem.Id));
            }
        }

        public void Pause()
        {
            _context.JobService.PauseJob(_jobItem.JobHistoryId.Value);
        }

        public void Resume()
        {
            _context.JobService.ResumeJob(_jobItem.JobHistoryId.Value);
        }

        public IEnumerable<LogItem> GetLogs()
        {
            // Requires the context's log service, and uses the same integer form of the job id as
            // Remove.
            return _context.LogService.GetByJob(Convert.ToInt32(_jobItem.Id));
        }

        public JobStatus Status
        {
            get
            {
                // Value as of construction or the last Refresh, not a live read.
                return _jobItem.Status;
            }
        }

        public string Title
        {
            get
            {
                return _jobItem.StartOptions.Title;
            }
        }

        public string JobName
        {
            get
            {
                return _jobItem.Id;
            }
        }

        public ScheduleJobParameters Schedule
        {
            get
            {
                throw new NotImplementedException();
            }
        }

        public int RunCount
        {
            get
            {
                throw new NotImplementedException();
            }
        }

        public int ErrorsCount
        {
            get
            {
                throw new NotImplementedException();
            }
        }

        public DateTime LastRun
        {
            get
            {
                return _jobHistoryItem.StartTime;
            }
        }

        public int LastSpan
        {
            get
            {
                throw new NotImplementedException(); 
            }
        }

        public DateTime NextRun
        {
            get
            {
                throw new NotImplementedException();
            }
        }

        /// <summary>
        /// The history entry's error details; null while the run has no history entry yet.
        /// </summary>
        public string Alerts
        {
            get
            {
                return _jobHistoryItem == null ? null : _jobHistoryItem.ErrorDetails;
            }
        }

        public bool IsOneTime
        {
            get
            {
                // A run started without a schedule in its start options counts as one-time.
                return _jobItem.StartOptions.Schedule == null;
            }
        }
    }
}
