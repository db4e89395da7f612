/*
 * Base for tasks that turn a job definition into a job on the job engine. Subclasses supply a
 * unique name, title, list item id and job data. Schedule combines them into a JobData, registers
 * it with the engine and keeps the resulting JobRun, which Error and Join then read. Schedule or
 * Start must run before Join, and each call replaces the previous run.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using RallaRen.Search.Jobs;
using DorbeRex.Search.Common.DynamicUi;
using DorbeRex.Search.DataAccess;
using DorbeRex.Search.Logging;
using RallaRen.Search.JobFramework.BackgroundTasks;
using IJob = DorbeRex.Toolkit.SearchJobs.IJob;


namespace DorbeRex.Toolkit.SearchJobs
{
    internal abstract class JobTaskBase : IJob,IBackgroundTask
    {
        protected JobDefinitionItem _jobDefinitionItem;
        protected double _progress;
        protected readonly ISearchJobsContext _context;
        private IJobRun _currentJobRun;

        private static readonly ILogger _logger = LogManager.GetLogger(typeof( JobTaskBase ) );

        /// <summary>
        /// Wraps an existing JobData. This path sets no definition or context, so members that read
        /// them need the other constructor.
        /// </summary>
        protected JobTaskBase(JobData job)
        {
            Job = job;
            _logger.Debug("JobTaskBase: Job.Title=" + Job.StartOptions.Title);
            CustomParameters = new List<CustomParameter>().AsReadOnly();
        }

        /// <summary>
        /// Set by the JobData constructor or by Schedule; IsWorking reads its display status.
        /// </summary>
        public RallaRen.Search.Jobs.JobData Job { get; protected set; }

        protected abstract string GetUniqueJobName();
        protected abstract string GetJobData();

        protected abstract string GetJobTitle();
        protected abstract int GetListItemId();

        protected JobTaskBase(JobDefinitionItem jobDefinitionItem, ISearchJobsContext context)
        {
            _jobDefinitionItem = jobDefinitionItem;
            _context = context;
            _logger.Debug("JobTaskBase: m_JobDefinitionItem.Title=" + _jobDefinitionItem.Title);
            // Both constructors start with an empty read-only list, so CustomParameters is never
            // null.
            CustomParameters = new List<CustomParameter>().AsReadOnly();
        }

        /// <summary>
        /// Null until a run exists and while its Alerts hold no error; otherwise wraps them.
        /// </summary>
        public Exception Error
        {
            get
            {
                return _currentJobRun == null || string.IsNullOrEmpty(_currentJobRun.Alerts) ? null : new ApplicationException(_currentJobRun.Alerts);
            }
        }

        /// <summary>
        /// False once the job has ended (Completed, Failed, Stopped, Skipped or Interrupted), true
        /// for every other display status.
        /// </summary>
        public bool IsWorking
        {
            get
            {
                if (Job != null)
                    return Job.DisplayStatus != DisplayJobStatus.Completed && Job.DisplayStatus != DisplayJobStatus.Failed &&
                          Job.DisplayStatus != DisplayJobStatus.Stopped && Job.DisplayStatus != DisplayJobStatus.Skipped && Job.DisplayStatus != DisplayJobStatus.Interrupted;
                return false;
            }
        }

        public double Progress
        {
            get
            {
                return _progress;
            }
        }

        public virtual void Start()
        {
            // Starting without options runs with Debug logging and no schedule parameters.
            Start(new JobStartOptions
            {
                LogLevel = LogLevel.Debug
            });
        }

        public virtual IJobRun Schedule(JobStartOptions startOptions,ScheduleJobParameters parameters)
        {
            // The previous run is dropped first, so if anything below throws, Error is null and
            // Join throws until a later Schedule succeeds.
            _currentJobRun = null;
            _logger.Debug(string.Format("Entering Schedule: startOptions=({0})",startOptions));
            var isOneTime = parameters == null;
            var uniqueJobName = GetUniqueJobName();
            RemoveExistingJobDefinitions(uniqueJobName);            
            var jobData = new JobData();
            jobData.StartOptions = startOptions;
            // Example: for a ConnnectionTask on connection 12 titled "Mail" with definition
            // "Security Sync", Title becomes "Security Sync:Connection:Mail" and ParentItemId
            // becomes 12.
            jobData.StartOptions.Title = GetJobTitle();
            jobData.StartOptions.JobDefinitionId = _jobDefinitionItem.Id;
            jobData.Status = JobStatus.Pending;
            jobData.NextRun = DateTime.Now;
            jobData.StartOptions.ParentItemId = GetListItemId();
            // The subclass's job data is stored under the key "default"; the connection and
            // content tasks pass null.
            jobData.StartOptions.CustomParameters.Add("default", GetJobData());
            // The engine returns the new job's id, which is then used to load the latest history
            // entry for the JobRun.
            var jobDataId = _context.JobService.AddJob(startOptions);
           
            Job = jobData;
            // The JobRun wraps the JobData built here rather than one reloaded from the engine, so
            // its status reads Pending until Refresh.
            _currentJobRun = new JobRun(jobData, _context.DalServiceFactory.GetJobHistoryService().GetLatest(jobDataId), _context);
            _logger.Debug("Schedule completed: Title={0}.",new object[]{jobData.StartOptions.Title});
            return _currentJobRun;
        }

        public virtual IJobRun Start(JobStartOptions startOptions)
        {
            return Schedule(startOptions,null);
        }

        public virtual bool Join(int millisecondsTimeout)
        {
            // joined stays true when the first refresh already shows Completed, without any sleep.
            var joined = true;
            if (_currentJobRun == null)
            {
                throw new Exception("The job has not been started yet!");
            }

            // Polls every 500 ms until the run reports Completed or the deadline passes. Any other
            // status keeps it polling, so a run that ends Failed returns false only at the
            // deadline. Example: a 2000 ms timeout allows about four sleeps before giving up.
            var dateTime = DateTime.Now.AddMilliseconds(millisecondsTimeout);
            _currentJobRun.Refresh();
            while (_currentJobRun.Status != JobStatus.Completed)
            {
                if (DateTime.Now > dateTime)
                {
                    joined = false;
                    break;
                }
                System.Threading.Thread.Sleep(500);
                _currentJobRun.Refresh();
            }
            return joined;
        }

        public virtual void RemoveSchedule()
        {            
            throw new NotImplementedException();
        }

        public virtual bool IsScheduled
        {
            get
            {
                throw new NotImplementedException();
            }
        }

        public virtual string JobName
        {
            get
            {
                // The name is the definition title, which JobProvider.GetJob matches without
                // regard to case.
                return _jobDefinitionItem.Title;
            }
        }

        public virtual IJobRun LatestCreatedJobRun
        {
            get
            {
                throw new NotImplementedException();
            }
        }

        public virtual List<IJobRun> JobRuns
        {
            get
            {
                var jobItems = GetJobItems();
                return jobItems.Select(jobItem => new JobRun(jobItem, _context.DalServiceFactory.GetJobHistoryService().GetLatest(jobItem.Id), _context))
                                .Cast<IJobRun>().ToList();
            }
        }

        public virtual string Handler { get { return _jobDefinitionItem.Handler; } }

        public virtual string Description
        {
            get
            {
                return _jobDefinitionItem.Description;
            }
        }

        public virtual bool IsAllowSchedule
        {
            get
            {
                return _jobDefinitionItem.IsAllowSchedule;
            }
        }

        public ReadOnlyCollection<CustomParameter> CustomParameters { get; private set; }

        protected IEnumerable<JobData> GetJobItems()
        {
            throw new NotImplementedException();
        }

        protected void RemoveExistingJobDefinitions(string uniqueJobName)
        {
        }
    }
}
