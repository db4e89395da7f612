/*
 * Manages scheduled jobs over Web API: it lists jobs together with the scopes they can be created
 * in, creates, updates and deletes them, and runs the stop, pause, resume, disable and enable
 * actions. The IJobEngine does all scheduling work, and job definitions, history and configuration
 * come from services obtained through the DAL factory. Each write action records at least one
 * audit entry through LogAction. Responses are built by CreateModel, which combines the engine's
 * JobData with history figures and the job definition. Incoming models become JobStartOptions in
 * CreateJobStartOptions, which asks the scope's job provider for the title.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using System.Web.Http;
using AutoMapper;
using RallaRen.Search.Jobs;
using RallaRen.Search.WebApp.Controllers.Common;
using RallaRen.Search.WebApp.Models;
using DorbeRex.Search.Common.DynamicUi;
using DorbeRex.Search.DataAccess;
using DorbeRex.Search.Logging;
using DorbeRex.Toolkit;
using DorbeRex.Toolkit.SearchJobs;
using ILogger = DorbeRex.Search.Logging.ILogger;
using JobSchedule = RallaRen.Search.WebApp.Models.JobSchedule;

namespace RallaRen.Search.WebApp.Controllers
{
    public class JobsController : AuditableApiController
    {
        private readonly IAuditLogService _auditLogService;
        private readonly IJobEngine _jobEngine;
        private static readonly ILogger _logger = LogManager.GetLogger(typeof(JobsController));
        private readonly IDalServiceFactory _dalServiceFactory;

        public JobsController(IDalServiceFactory dalServiceFactory, IJobEngine jobEngine, IAuditLogService auditLogService) : base(dalServiceFactory)
        {
            _dalServiceFactory = dalServiceFactory;
            _jobEngine = jobEngine;
            _auditLogService = auditLogService;
        }

        [HttpGet]
        public JobsCollection GetAll()
        {
            // The two services are fetched once here and passed to CreateModel for every job.
            // Without this, each job would fetch them again.
            var jobHistoryService = _dalServiceFactory.GetJobHistoryService();

            var response = new JobsCollection();

            response.AvailableScopes = GetJobScopes()
                .OrderBy(x => x.Title, StringComparer.OrdinalIgnoreCase).ToArray();

            var jobDefinitionService = _dalServiceFactory.GetJobDefinitionService();

            foreach (var job in _jobEngine.GetJobs())
            {
                var model = CreateModel(job, jobHistoryService, jobDefinitionService);
                response.Jobs.Add(model);
            }

            // Jobs are added in engine order and then replaced by a copy sorted ordinal and
            // case-insensitive, so "alpha" and "Alpha" compare equal and "Zeta" follows "alpha".
            response.Jobs = response.Jobs.OrderBy(x => x.Title, StringComparer.OrdinalIgnoreCase).ToList();
            // The error list is always an empty array, never null.
            response.ErrorMessages = new string[0];
            response.DefaultAlertRecipients = _dalServiceFactory.GetConfigurationService().Get().DefaultAlertRecipients;
            return response;
        }

        [HttpPost]
        public JobModel Create(JobModel jobModel)
        {
            // The stored title comes from BuildJobTitle, not from jobModel.Title. The id returned
            // by AddJob is written back into the model that is returned, which still carries the
            // client's title.
            var jobStartOptions = CreateJobStartOptions(jobModel);
            jobModel.Id = _jobEngine.AddJob(jobStartOptions);
            // Logged only after AddJob returns, so an exception from AddJob leaves no audit entry.
            LogAction(_auditLogService, null, null, jobModel,
                   "Request logged because of a triggered create on a job.", false);
            return jobModel;
        }

        [HttpPut]
        public JobModel Update(JobModel jobModel)
        {
            var jobStartOptions = CreateJobStartOptions(jobModel);
            // The job is read before and after UpdateJob so that the audit entry holds both
            // states. Reading afterJob before the update would log the old state twice.
            var beforeJob = _jobEngine.GetJob(jobModel.Id);
            _jobEngine.UpdateJob(jobModel.Id, jobStartOptions);
            var afterJob = _jobEngine.GetJob(jobModel.Id);
            LogAction(_auditLogService, beforeJob, afterJob, jobModel,
                    "Request logged because of a triggered update on a job.", false);
            return jobModel;
        }

        [HttpDelete]
        public void Delete(string id)
        {
            // The entry is logged before removal, so it is written even if RemoveJob then throws.
            LogAction(_auditLogService, null, null, id,
                 "Request logged because of a triggered delete on a job.", false);
            _jobEngine.RemoveJob(id);
        }

        [HttpPost]
        [Route("api/jobs/{id}/actions/stop")]
        public JobModel Stop(string id)
        {
            // Each action writes an audit entry with an empty message before the engine call and a
            // descriptive one after it. The action targets the current history run, and
            // JobHistoryId.Value throws InvalidOperationException when the job has none.
            LogAction(_auditLogService, null, null, id, "", false);
            var job = _jobEngine.GetJob(id);
            _jobEngine.StopJob(job.JobHistoryId.Value);
            LogAction(_auditLogService, null, null, id,
                            "Request logged because of a triggered stop on a job.", false);
            // The model uses the job object read before StopJob, while run count and last history
            // are queried again inside CreateModel.
            return CreateModel(job, _dalServiceFactory.GetJobHistoryService(), _dalServiceFactory.GetJobDefinitionService());
        }

        [HttpPost]
        [Route("api/jobs/{id}/actions/pause")]
        public JobModel Pause(string id)
        {
            LogAction(_auditLogService, null, null, id, "", false);
            var job = _jobEngine.GetJob(id);
            // Same pattern as Stop: the engine pauses the current history run, not the job id.
            _jobEngine.PauseJob(job.JobHistoryId.Value);
            LogAction(_auditLogService, null, null, id,
                            "Request logged because of a triggered pause on a job.", false);
            return CreateModel(job, _dalServiceFactory.GetJobHistoryService(), _dalServiceFactory.GetJobDefinitionService());
        }

        [HttpPost]
        [Route("api/jobs/{id}/actions/resume")]
        public JobModel Resume(string id)
        {
            LogAction(_auditLogService, null, null, id, "", false);
            var job = _jobEngine.GetJob(id);
            // Same pattern as Stop: the engine resumes the current history run, not the job id.
            _jobEngine.ResumeJob(job.JobHistoryId.Value);
            LogAction(_auditLogService, null, null, id,
                           "Request logged because of a triggered resume on a job.", false);
            return CreateModel(job, _dalServiceFactory.GetJobHistoryService(), _dalServiceFactory.GetJobDefinitionService());
        }

        [HttpPost]
        [Route("api/jobs/{id}/actions/disable")]
        public JobModel Disable(string id)
        {
            LogAction(_auditLogService, null, null, id, "", false);
            // Disable works on the job id, and the job is read after the change, so the returned
            // model is built from the job as it is after disabling.
            _jobEngine.DisableJob(id);
            var job = _jobEngine.GetJob(id);
            LogAction(_auditLogService, null, null, id,
                          "Request logged because of a triggered disable on a job.", false);
            return CreateModel(job, _dalServiceFactory.GetJobHistoryService(), _dalServiceFactory.GetJobDefinitionService());
        }

        [HttpPost]
        [Route("api/jobs/{id}/actions/enable")]
        public JobModel Enable(string id)
        {
            LogAction(_auditLogService, null, null, id, "", false);
            // As in Disable, the job is read only after EnableJob so that the model is built from
            // the updated job.
            _jobEngine.EnableJob(id);
            var job = _jobEngine.GetJob(id);
            LogAction(_auditLogService, null, null, id,
                          "Request logged because of a triggered enable on a job.", false);
            return CreateModel(job, _dalServiceFactory.GetJobHistoryService(), _dalServiceFactory.GetJobDefinitionService());
        }

        /// <summary>
        /// Builds one scope for each job provider that has at least one job definition. Each
        /// definition is mapped to a model with its custom parameters, and the definitions are
        /// sorted by title. The scope's Type and Id are taken from the first definition after
        /// sorting.
        /// </summary>
        private JobScope[] GetJobScopes()
        {
            var scopes = new List<JobScope>();

            var jobsContext = new SearchJobsContext(_dalServiceFactory, _jobEngine);

            var factory = jobsContext.GetJobProviderFactory();

            // The mapping configuration is built again on every call. Id is ignored, so
            // JobDefinitionModel.Id keeps its default value after mapping.
            var config = new MapperConfiguration(cfg =>
            {
                cfg.CreateMap<JobDefinitionItem, JobDefinitionModel>()
                    .ForMember(x => x.Id, opt => opt.Ignore());
            });

            var mapper = config.CreateMapper();

            foreach (var provider in factory.GetJobProviders())
            {
                var jobDefinitions = provider.GetJobDefinitions().Select(x =>
                {
                    var jobDefinitionModel = new JobDefinitionModel();
                    mapper.Map(x, jobDefinitionModel);

                    // GetCustomParameters is called once to test the count and again to build the
                    // list. With no parameters an empty list is set, never null.
                    jobDefinitionModel.CustomParameters = provider.GetCustomParameters(x).Count == 0
                        ? new List<CustomParameterModel>()
                        : provider.GetCustomParameters(x)
                            .Select(y => new CustomParameterModel(y))
                            .ToList();

                    return jobDefinitionModel;
                }).ToArray();

                // A provider with no definitions adds no scope, which also keeps First() below
                // from running on an empty array.
                if (jobDefinitions.Length > 0)
                {
                    jobDefinitions = jobDefinitions
                        .OrderBy(x => x.Title, StringComparer.OrdinalIgnoreCase).ToArray();

                    scopes.Add(new JobScope
                    {
                        Title = provider.OwnerTitle,
                        JobTypeTitle = GetJobTypeTitle(provider.ProviderType),
                        JobDefinitions = jobDefinitions,
                        Id = GetJobScopeId(jobDefinitions.First().Type, provider.OwnerId),
                        ParentItemId = provider.OwnerId,
                        Type = jobDefinitions.First().Type
                    });
                }
            }

            return scopes.ToArray();
        }

        private static string GetJobScopeId(JobType type, int? parentItemId)
        {
            return new JobScopeIdBuilder(type, parentItemId).ToString();
        }

        private static string GetJobTypeTitle(ProviderType type)
        {
            // Any provider type not listed throws InvalidOperationException, which makes the whole
            // GetJobScopes call and so GetAll fail.
            switch (type)
            {
                case ProviderType.Site:
                    return "Global";
                case ProviderType.Connection:
                    return "Connection";
                case ProviderType.Content:
                    return "Content Source";
                case ProviderType.Target:
                    return "Target";
                default: throw new InvalidOperationException($"Unsupported provider type '{type}'");
            }
        }

        private string BuildJobTitle(JobModel jobModel)
        {
            // The provider is resolved from the model's Type and ParentItemId through a fresh
            // SearchJobsContext. It builds the title from the stored job definition, so
            // jobModel.Title plays no part.
            var jobDefinitionService = _dalServiceFactory.GetJobDefinitionService();
            var jobDefinitionItem = jobDefinitionService.Get(jobModel.JobDefinitionId);

            var jobsContext = new SearchJobsContext(_dalServiceFactory, _jobEngine);
            var factory = jobsContext.GetJobProviderFactory();
            var provider = factory.Get(jobModel.Type, jobModel.ParentItemId);
            var result = provider.BuildJobTitle(jobDefinitionItem);
            return result;
        }


        private JobModel CreateModel(JobData job, IJobHistoryService jobHistoryService, IJobDefinitionService jobDefinitionService)
        {
            // When the job has no id but has a current history run, the id is taken from that
            // history record and used for every lookup below.
            var jobId = job.Id;

            if (string.IsNullOrEmpty(jobId) && job.JobHistoryId.HasValue)
                jobId = jobHistoryService.Get(job.JobHistoryId.Value).JobId;

            int runCount;

            // The queryable is disposed after counting. The run count covers every history row
            // with this job id, whatever the row's status.
            using (var jobHistories = jobHistoryService.GetQueryable())
            {
                runCount = jobHistories.Data.Count(x => x.JobId == jobId);
            }

            // When an entry is returned it supplies the last start time, duration, content id,
            // history id and the error message. Without one, the duration stays zero and the
            // others stay null.
            var lastHistory = jobHistoryService.GetLatestNotSkipped(jobId);
            var lastDuration = TimeSpan.Zero;
            int? contentId = null;
            int? lastJobHistoryId = null;

            if (lastHistory != null)
            {
                // An unfinished run is measured up to now, for example a start at 10:00 UTC with
                // no EndTime and now at 10:05 UTC gives 5 minutes. The subtraction ignores
                // DateTime.Kind, so StartTime has to be UTC as well.
                var endTime = lastHistory.EndTime ?? DateTime.UtcNow;
                lastDuration = endTime - lastHistory.StartTime;
                contentId = lastHistory.ContentId;
                lastJobHistoryId = lastHistory.Id;
            }

            // The definition is dereferenced for Type, Id and Pausable below, so Get has to return
            // one.
            var jobDefinition = jobDefinitionService.Get(job.StartOptions.JobDefinitionId);

            var model = new JobModel
            {
                Id = jobId,
                Title = job.StartOptions.Title,
                Schedule = new JobSchedule
                {
                    Type = job.StartOptions.Schedule == null ? JobScheduleType.None : JobScheduleType.Scheduled,
                    ScheduleExpression = job.StartOptions.Schedule == null ? "" : job.StartOptions.Schedule.RawFormat
                },
                RunCount = runCount,
                LastRunTime = lastHistory?.StartTime,
                LastDuration = lastDuration,
                NextRunTime = job.NextRun,
                Status = job.Status,
                DisplayStatus = job.DisplayStatus,
                ScheduleDescription = job.ScheduleDescription,
                ShortScheduleDescription = job.StartOptions.Schedule == null ? "One time" : job.StartOptions.Schedule.RawFormat,
                ParentItemId = job.StartOptions.ParentItemId,
                ScopeId = GetJobScopeId(jobDefinition.Type, job.StartOptions.ParentItemId),
                Enabled = job.Enabled,
                JobDefinitionId = jobDefinition.Id,
                Pausable = jobDefinition.Pausable,
                LogLevel = job.StartOptions.LogLevel,
                CustomParameterValues = job.StartOptions.CustomParameters,
                ContentId = contentId,
                LastJobHistoryId = lastJobHistoryId,
                ErrorMessage = (lastHistory != null && job.Status == JobStatus.Error) ? lastHistory.StatusMessage : null
            };

            return model;
        }
        /// <summary>
        /// Each call builds the title through BuildJobTitle, which reads the job definition and
        /// resolves a provider.
        /// </summary>
        private JobStartOptions CreateJobStartOptions(JobModel jobModel)
        {
            var jobStartOptions = new JobStartOptions
            {
                ParentItemId = jobModel.ParentItemId,
                LogLevel = jobModel.LogLevel,
                JobDefinitionId = jobModel.JobDefinitionId,
                Title = BuildJobTitle(jobModel)
            };

            // Recipients are split on ';' with empty entries kept, so null or "" gives one empty
            // entry and "a;;b" gives "a", "", "b".
            jobStartOptions.EmailAddresses.AddRange((jobModel.AlertRecipients ?? string.Empty).Split(';'));

            // Only the Scheduled type sets a schedule, parsed from the expression. Any other type
            // leaves Schedule as JobStartOptions created it.
            if (jobModel.Schedule.Type == JobScheduleType.Scheduled)
            {
                jobStartOptions.Schedule = new JobWorkSchedule(jobModel.Schedule.ScheduleExpression);
            }

            // CustomParameterValues must not be null, because foreach over null throws
            // NullReferenceException.
            foreach (var kvp in jobModel.CustomParameterValues)
            {
                jobStartOptions.CustomParameters.Add(kvp.Key, kvp.Value);
            }

            return jobStartOptions;
        }
    }
}
