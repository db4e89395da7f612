/*
 * A Quartz scheduler plugin that sets up the job service when the scheduler loads. Initialize
 * keeps the scheduler, sets up logging and returns a started task. That task builds the DAL
 * factory from the connection string in the "quartz" config section, puts the factory in the
 * scheduler context, starts the monitoring, item-sync and distributed-job components, and adds a
 * scheduler listener. Start then makes sure a daily Log Purge job exists. Because Start uses
 * _dalServiceFactory, it relies on the Initialize task having finished first.
 */
namespace RallaRen.Search.Jobs.Quartz.Server
{
	using Client;
	using JobFramework;
	using JobFramework.CrawlJobs;
	using JobFramework.DistributedJobs;
	using DorbeRex.Search.DataAccess;
	using DorbeRex.Search.DataAccess.Providers;
	using DorbeRex.Search.Logging;
	using global::Quartz;
	using global::Quartz.Impl.Matchers;
	using global::Quartz.Spi;
	using global::Search.Performance;
	using System;
	using System.Collections.Specialized;
	using System.Configuration;
	using System.Linq;
	using System.Threading;
	using System.Threading.Tasks;

	public class StartupPlugin : ISchedulerPlugin
	{
		private ILogger _logger;
		private IDalServiceFactory _dalServiceFactory;
		private IScheduler _scheduler;

		public Task Initialize(string pluginName, IScheduler scheduler, CancellationToken cancellationToken = new CancellationToken())
		{
			_scheduler = scheduler;
			// Configure Log Manager
			LogManager.Reconfigure("..\\Logging.config", "..\\Logs", false);
			_logger = LogManager.GetLogger(typeof(StartupPlugin));

			var task = new Task(() =>
			{
				_logger.Info("Scheduler service initialization started");

				var quartzProperties = (NameValueCollection)ConfigurationManager.GetSection("quartz");
				_dalServiceFactory = new SecuredDalServiceFactory(quartzProperties["quartz.dataSource.default.connectionString"]);
				// A static setting, so retry applies to the whole process and not only to this
				// factory.
				SqlConnectionExtension.IsRetryEnabled = true;

				// Save DAL service factory to scheduler context
				SchedulerContextHelper.SetDalServiceFactory(scheduler.Context, _dalServiceFactory);

				CrawlJob.PerformanceCounterWrapper = new PerformanceCounterWrapper();
				var jobEngine = new RemoteJobEngine(_dalServiceFactory);
				JobMonitoringThread.Create(_dalServiceFactory, scheduler.SchedulerInstanceId, jobEngine);
				JobItemSyncThread.Create(_dalServiceFactory);
				// The distributed jobs (target updates) hand their work to the manager; this service
				// is known in the farm by its row in JobServices.
				_dalServiceFactory.GetDistributedJobService().GetLocalQuartzUrlAndServiceId(out _, out var serviceId);
				DistributedJobManager.Create(_dalServiceFactory, serviceId, new DistributedJobsConfiguration(), CrawlJob.PerformanceCounterWrapper);

				// Subscribe to Quartz scheduler events for logging
				scheduler.ListenerManager.AddSchedulerListener(new SchedulerListener());

				_logger.Info("Scheduler service initialization completed");
			});

			task.Start();
			return task;
		}

		/// <summary>
		/// Detects an existing job by the description "Log Purge", so restarts do not create a
		/// second one. Otherwise it schedules that definition with the cron expression "0 0 2 * * ?
		/// *", which in Quartz's seconds-first format fires every day at 02:00:00.
		/// </summary>
		private void CreateLogPurgeJob()
		{
			var jobKeys = _scheduler.GetJobKeys(GroupMatcher<JobKey>.AnyGroup(), CancellationToken.None).GetAwaiter().GetResult();
			var logPurgeExists = jobKeys.Any(k => _scheduler.GetJobDetail(k, CancellationToken.None).GetAwaiter().GetResult().Description == "Log Purge");

			if (logPurgeExists)
			{
				// Log purge already scheduled
				return;
			}

			JobDefinitionItem jobDefinition = _dalServiceFactory.GetJobDefinitionService().GetByTitle("Log Purge");
			var startOptions = new JobStartOptions
			{
				Title = jobDefinition.Title,
				JobDefinitionId = jobDefinition.Id,
				Schedule = new JobWorkSchedule("0 0 2 * * ? *"),
				LogLevel = LogLevel.Error
			};

			string jobId = Guid.NewGuid().ToString();
			_logger.Debug("Scheduling a job with ID '{0}'.", jobId);
			// The definition is fetched again by id only to read its Recoverable flag.
			JobDefinitionItem jobDef = _dalServiceFactory.GetJobDefinitionService().Get(startOptions.JobDefinitionId);
			IJobDetail jobDetail = RemoteJobEngine.CreateJobDetail(jobId, startOptions, jobDef.Recoverable);
			ITrigger trigger = RemoteJobEngine.CreateJobTrigger(jobDetail, startOptions, DateTime.UtcNow);
			_scheduler.ScheduleJob(jobDetail, trigger, CancellationToken.None);
		}

		/// <summary>
		/// The Log Purge check runs synchronously when the scheduler starts, after Initialize.
		/// </summary>
		public Task Start(CancellationToken cancellationToken = new CancellationToken())
		{
			CreateLogPurgeJob();
			return Task.CompletedTask;
		}

		public Task Shutdown(CancellationToken cancellationToken = new CancellationToken())
		{
			return Task.CompletedTask;
		}
	}
}
