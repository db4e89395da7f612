namespace RallaRen.Search.Jobs.Quartz.Server
{
	using DorbeRex.Search.Logging;
	using global::Quartz;
	using global::Quartz.Listener;
	using System.Threading;
	using System.Threading.Tasks;

	/// <summary>
	/// Writes the scheduler's own events (start, shutdown, errors, jobs added and removed) to the
	/// service log.
	/// </summary>
	public class SchedulerListener : SchedulerListenerSupport
	{
		private static readonly ILogger _logger = LogManager.GetLogger(typeof(SchedulerListener));

		public override Task SchedulerError(string msg, SchedulerException cause, CancellationToken cancellationToken = default)
		{
			_logger.Error("Scheduler error: " + msg, cause);
			return Task.CompletedTask;
		}

		public override Task SchedulerStarted(CancellationToken cancellationToken = default)
		{
			_logger.Info("Scheduler started.");
			return Task.CompletedTask;
		}

		public override Task SchedulerInStandbyMode(CancellationToken cancellationToken = default)
		{
			_logger.Info("Scheduler is in standby mode.");
			return Task.CompletedTask;
		}

		public override Task SchedulerShutdown(CancellationToken cancellationToken = default)
		{
			_logger.Info("Scheduler shut down.");
			return Task.CompletedTask;
		}

		public override Task JobAdded(IJobDetail jobDetail, CancellationToken cancellationToken = default)
		{
			_logger.Info("Job with key '{0}' added.", jobDetail.Key);
			return Task.CompletedTask;
		}

		public override Task JobDeleted(JobKey jobKey, CancellationToken cancellationToken = default)
		{
			_logger.Info("Job with key '{0}' deleted.", jobKey);
			return Task.CompletedTask;
		}

		public override Task JobScheduled(ITrigger trigger, CancellationToken cancellationToken = default)
		{
			_logger.Info("Job with key '{0}' scheduled by trigger '{1}'.", trigger.JobKey, trigger.Key);
			return Task.CompletedTask;
		}

		public override Task JobUnscheduled(TriggerKey triggerKey, CancellationToken cancellationToken = default)
		{
			_logger.Info("Trigger '{0}' unscheduled.", triggerKey);
			return Task.CompletedTask;
		}
	}
}
