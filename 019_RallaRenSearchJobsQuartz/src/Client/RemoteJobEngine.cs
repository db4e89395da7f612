/*
 * Manages scheduled jobs through one Quartz scheduler that keeps its data in a clustered SQL
 * Server store, and manages job runs through the job-history service of the DAL factory. All
 * instances share a single static scheduler, built on first use with double-checked locking.
 * AddJob and UpdateJob build a job detail and one trigger with the static CreateJobDetail and
 * CreateJobTrigger helpers, which StartupPlugin also calls. GetJobs and GetJob combine scheduler
 * state with job-history rows. Every asynchronous Quartz call is waited on synchronously.
 */
namespace RallaRen.Search.Jobs.Quartz.Client
{
	using DorbeRex.Search.DataAccess;
	using DorbeRex.Search.Logging;
	using Server;
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Threading;
	using global::Quartz;
	using global::Quartz.Impl.AdoJobStore;
	using global::Quartz.Impl.Matchers;

	public class RemoteJobEngine : IJobEngine
	{
		private static readonly ILogger _logger = LogManager.GetLogger(typeof(RemoteJobEngine));
		private readonly IDalServiceFactory _dalServiceFactory;
		/// <summary>
		/// Static and shared by every instance, so the connection string comes from the factory of
		/// whichever instance first calls GetScheduler.
		/// </summary>
		private static IScheduler _scheduler;
		private static object _schedulerSync = new object();

		public RemoteJobEngine(IDalServiceFactory dalServiceFactory)
		{
			_dalServiceFactory = dalServiceFactory;
		}

		private IScheduler GetScheduler()
		{
			if (_scheduler == null) // Avoid locking for these acesses
			{
				lock (_schedulerSync) // Ensure thread safety
				{
					if (_scheduler == null) // Still need to check incase a previous thread created the scheduler (race condition)
					{
						// The store is clustered, so several scheduler processes share the same
						// tables, and "AUTO" lets Quartz generate a distinct instance id for each
						// process.
						_scheduler = SchedulerBuilder.Create()
							.UsePersistentStore(store =>
							{
								store.UseGenericDatabase<SqlServerDelegate>("MicrosoftDataSqlClient", options =>
								{
									options.ConnectionString = _dalServiceFactory.GetConnectionString();
								}, "MicrosoftDataSqlClient");
								// These two properties replace the provider's connection and
								// command types with the Server-namespace types, so all store
								// queries run through them.
								store.SetProperty("quartz.dbprovider.MicrosoftDataSqlClient.connectionType", "RallaRen.Search.Jobs.Quartz.Server.SecuredSqlConnection, RallaRen.Search.Jobs.Quartz");
								store.SetProperty("quartz.dbprovider.MicrosoftDataSqlClient.commandType", "RallaRen.Search.Jobs.Quartz.Server.SecuredSqlCommand, RallaRen.Search.Jobs.Quartz");
								store.UseClustering();
								store.UseBinarySerializer();
							})
							.WithName("Connectivity Hub")
							.WithId("AUTO")
							.BuildScheduler().GetAwaiter().GetResult();
					}
				}
			}

			return _scheduler;
		}

		/// <summary>
		/// Results are keyed by job name. A job is left out if its detail is missing or it has no
		/// trigger, and only the first trigger of each job is read.
		/// </summary>
		public ICollection<JobData> GetJobs()
		{
			var result = new Dictionary<string, JobData>();

			// Get information on scheduled jobs
			var jobKeys = GetScheduler().GetJobKeys(GroupMatcher<JobKey>.AnyGroup(), CancellationToken.None).GetAwaiter().GetResult();
			foreach (var jobKey in jobKeys)
			{
				var jobDetail = GetScheduler().GetJobDetail(jobKey, CancellationToken.None).GetAwaiter().GetResult();
				if (jobDetail == null)
				{
					// Job exists but not visible
					continue;
				}

				var trigger = GetScheduler().GetTriggersOfJob(jobKey, CancellationToken.None).GetAwaiter().GetResult().FirstOrDefault();
				if (trigger == null)
				{
					// No triggers exist
					continue;
				}

				// Any state other than Paused counts as enabled. DisableJob pauses the job's
				// triggers, which is what makes this false.
				var enabled = GetScheduler().GetTriggerState(trigger.Key, CancellationToken.None).GetAwaiter().GetResult() != TriggerState.Paused;
				var cron = trigger is ICronTrigger;

				// Reads back the parameters that CreateJobDetail stored in the JobDataMap.
				var jobParameters = jobDetail.JobDataMap.GetJobParameters();
				int jobDefinitionId = jobParameters.JobDefinitionId;
				int? parentItemId = jobParameters.ParentItemId;
				var schedule = trigger as ICronTrigger;

				var jobStartOptions = new JobStartOptions
				{
					Title = jobDetail.Description,
					Schedule = schedule == null ? null : new JobWorkSchedule(schedule.CronExpressionString),
					JobDefinitionId = jobDefinitionId,
					ParentItemId = parentItemId,
					CustomParameters = jobParameters.CustomParameters,
					LogLevel = jobParameters.LogLevel,
				};

				// One-time jobs keep an empty schedule description and a null NextRun, and only
				// cron triggers fill them in.
				var scheduleDescription = "";
				DateTime? nextRunTime = null;
				if (jobDetail != null && cron)
				{
					scheduleDescription = ((ICronTrigger)trigger).CronExpressionString;
					nextRunTime = trigger.GetNextFireTimeUtc().Value.UtcDateTime;
				}

				result.Add(jobKey.Name, new JobData
				{
					Id = jobKey.Name,
					ScheduleDescription = scheduleDescription,
					NextRun = nextRunTime,
					StartOptions = jobStartOptions,
					Enabled = enabled
				});

				// Active history is loaded again for every job, and it is matched only against
				// the current job.
				IEnumerable<JobHistoryItem> activeJobs = _dalServiceFactory.GetJobHistoryService().GetActiveJobs();
				foreach (JobHistoryItem jobHistoryItem in activeJobs)
				{
					// The job was added to the dictionary just above under jobKey.Name, so
					// TryGetValue finds that entry.
					if (jobHistoryItem.JobId == jobKey.Name && result.TryGetValue(jobHistoryItem.JobId, out JobData jobData))
					{
						// Selecting the last active of recurring job, which should be triggered by Quartz
						DateTimeOffset? prevFireTimeUtc = trigger.GetPreviousFireTimeUtc();
						bool isRecurring = schedule != null;
						// A non-recurring job always takes the row's status. A recurring job takes
						// it only if the row has no EndTime and its StartTime, read as UTC without
						// conversion, is less than 10 seconds from the previous fire time. For
						// example, a fire at 02:00:00 and a start at 02:00:07 differ by 7 seconds,
						// so the status is used; a start at 01:59:45 differs by 15, so it is not.
						if (((isRecurring && prevFireTimeUtc.HasValue &&
							  Math.Abs((prevFireTimeUtc.Value - DateTime.SpecifyKind(jobHistoryItem.StartTime, DateTimeKind.Utc)).TotalSeconds) < 10 &&
							  !jobHistoryItem.EndTime.HasValue) || !isRecurring))
						{
							// New item is triggered by Quartz, hence we don't need to renew job history id
							jobData.Status = jobHistoryItem.Status;
							jobData.DisplayStatus = jobHistoryItem.DisplayStatus;
						}

						// The history id is set even when the status is not copied, and if several
						// rows match, the last one enumerated wins.
						jobData.JobHistoryId = jobHistoryItem.Id;
					}
				}
			}

			return result.Values;
		}

		/// <summary>
		/// The new job id is a fresh GUID. The Recoverable flag comes from the job definition, and
		/// a job without a schedule starts firing immediately.
		/// </summary>
		public string AddJob(JobStartOptions jobStartOptions)
		{
			string jobId = Guid.NewGuid().ToString();
			_logger.Debug("Scheduling a job with ID '{0}'.", jobId);
			JobDefinitionItem jobDef = _dalServiceFactory.GetJobDefinitionService().Get(jobStartOptions.JobDefinitionId);
			IJobDetail jobDetail = CreateJobDetail(jobId, jobStartOptions, jobDef.Recoverable);
			ITrigger trigger = CreateJobTrigger(jobDetail, jobStartOptions, DateTime.UtcNow);
			GetScheduler().ScheduleJob(jobDetail, trigger, CancellationToken.None).GetAwaiter().GetResult();
			return jobId;
		}

		public void UpdateJob(string jobId, JobStartOptions jobStartOptions)
		{
			JobDefinitionItem jobDef = _dalServiceFactory.GetJobDefinitionService().Get(jobStartOptions.JobDefinitionId);
			IJobDetail jobDetail = CreateJobDetail(jobId, jobStartOptions, jobDef.Recoverable);
			ITrigger trigger = CreateJobTrigger(jobDetail, jobStartOptions, DateTime.UtcNow);
			// All existing triggers are removed first, so the job ends up with exactly the single
			// new trigger.
			var triggers = GetScheduler().GetTriggersOfJob(new JobKey(jobId), CancellationToken.None).GetAwaiter().GetResult();
			foreach (var t in triggers)
			{
				GetScheduler().UnscheduleJob(t.Key, CancellationToken.None).GetAwaiter().GetResult();
			}

			var triggerList = new List<ITrigger>() { trigger };
			var triggerSet = new System.Collections.ObjectModel.ReadOnlyCollection<ITrigger>(triggerList);
			// Passing true lets ScheduleJob overwrite the stored job detail and any trigger with
			// the same key instead of failing because they already exist.
			GetScheduler().ScheduleJob(jobDetail, triggerSet, true, CancellationToken.None).GetAwaiter().GetResult();
		}

		public void RemoveJob(string jobId) => GetScheduler().DeleteJob(new JobKey(jobId), CancellationToken.None).GetAwaiter().GetResult();

		public void DisableJob(string jobId) => GetScheduler().PauseJob(new JobKey(jobId), CancellationToken.None).GetAwaiter().GetResult();

		public void EnableJob(string jobId) => GetScheduler().ResumeJob(new JobKey(jobId), CancellationToken.None).GetAwaiter().GetResult();

		/// <summary>
		/// Unlike GetJobs, this does not skip a job with a missing detail. Its history is the
		/// latest non-skipped row for the job, not the set of active rows.
		/// </summary>
		public JobData GetJob(string jobId)
		{
			var jobKey = new JobKey(jobId);
			IJobDetail jobDetail = GetScheduler().GetJobDetail(jobKey, CancellationToken.None).GetAwaiter().GetResult();
			ITrigger trigger = GetScheduler().GetTriggersOfJob(jobKey, CancellationToken.None).GetAwaiter().GetResult().FirstOrDefault();
			IJobHistoryService jobHistoryService = _dalServiceFactory.GetJobHistoryService();
			PersistedJobParameters parameters = jobDetail.JobDataMap.GetJobParameters();
			JobHistoryItem latestNonSkippedHistory = jobHistoryService.GetLatestNotSkipped(jobKey.Name);

			return parameters.CreateJobData(jobDetail, trigger, GetScheduler(), latestNonSkippedHistory);
		}

		/// <summary>
		/// This and the next two methods act on a single run, identified by its history id, through
		/// the job-history service. The Quartz job and its triggers are left unchanged.
		/// </summary>
		public void PauseJob(int jobHistoryId)
		{
			IJobHistoryService jobHistoryService = _dalServiceFactory.GetJobHistoryService();
			jobHistoryService.PauseJob(jobHistoryId);
		}

		public void ResumeJob(int jobHistoryId)
		{
			IJobHistoryService jobHistoryService = _dalServiceFactory.GetJobHistoryService();
			jobHistoryService.ResumeJob(jobHistoryId);
		}

		public void StopJob(int jobHistoryId)
		{
			IJobHistoryService jobHistoryService = _dalServiceFactory.GetJobHistoryService();
			jobHistoryService.StopJob(jobHistoryId);
		}

		/// <summary>
		/// Builds a QuartzJob keyed by jobId in the default group, with the title as its
		/// description and the start options stored in its data map. With recovery requested,
		/// Quartz runs the job again if a scheduler instance fails while running it.
		/// </summary>
		internal static IJobDetail CreateJobDetail(string jobId, JobStartOptions jobParameters, bool recoverable)
		{
			var parameters = new JobDataMap();
			parameters.SetJobParameters(new PersistedJobParameters(jobParameters));
			IJobDetail job = JobBuilder.Create<QuartzJob>()
				.WithIdentity(jobId)
				.WithDescription(jobParameters.Title)
				.UsingJobData(parameters)
				.RequestRecovery(recoverable)
				.Build();
			return job;
		}

		/// <summary>
		/// Without a schedule the trigger fires once at startDate. With a schedule it follows the
		/// cron expression, and the do-nothing misfire rule skips fires that were missed and waits
		/// for the next one.
		/// </summary>
		internal static ITrigger CreateJobTrigger(IJobDetail job, JobStartOptions jobParameters, DateTime startDate)
		{
			TriggerBuilder trigger = TriggerBuilder.Create().ForJob(job);
			if (jobParameters.Schedule == null)
			{
				trigger = trigger.StartAt(startDate);
			}
			else
			{
				trigger = trigger.WithCronSchedule(jobParameters.Schedule.RawFormat, x => x.WithMisfireHandlingInstructionDoNothing());
			}

			return trigger.Build();
		}
	}
}
