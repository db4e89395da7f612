using System;
using System.Threading;
using System.Threading.Tasks;
using DorbeRex.Search.DataAccess;
using Moq;
using Quartz;
using Quartz.Spi;
using RallaRen.Search.Jobs;
using RallaRen.Search.Jobs.Quartz;
using RallaRen.Search.Jobs.Quartz.Client;
using Xunit;

namespace Jobs.Tests
{
	/// <summary>
	/// The Quartz job engine's client (019 RemoteJobEngine) over its SQL Server job store, which
	/// points at 127.0.0.1 and is not there; then the job detail, trigger and job view it builds
	/// from a job's start options, with no scheduler behind them.
	/// </summary>
	public class RemoteJobEngineTests
	{
		public RemoteJobEngineTests()
		{
			Logging.Configure();
		}

		[Fact]
		public void AddJobWithoutSqlServerFailsWithClearError()
		{
			var definitions = new Mock<IJobDefinitionService>();
			definitions.Setup(s => s.Get(7)).Returns(new JobDefinitionItem { Id = 7, Title = "Log purge" });
			var dal = new Mock<IDalServiceFactory>();
			dal.Setup(d => d.GetConnectionString()).Returns("Data Source=127.0.0.1;Initial Catalog=ConnectivityHub;User Id=sa;Password=none;Connect Timeout=5");
			dal.Setup(d => d.GetJobDefinitionService()).Returns(definitions.Object);
			var engine = new RemoteJobEngine(dal.Object);

			var add = Task.Run(() => engine.AddJob(new JobStartOptions { Title = "Purge", JobDefinitionId = 7 }));

			Assert.True(((IAsyncResult)add).AsyncWaitHandle.WaitOne(60000), "AddJob did not return within 60 s");
			Assert.True(add.IsFaulted, "AddJob returned job ID '" + (add.IsFaulted ? null : add.Result) + "' with no job store");
			// The scheduler is built on first use, and Quartz checks the job store's schema then.
			var error = Assert.IsType<SchedulerException>(add.Exception.InnerException);
			Assert.StartsWith("Database schema validation failed.", error.Message);
			Assert.IsType<JobPersistenceException>(error.InnerException);
			Assert.StartsWith("Failed to obtain DB connection from data source 'MicrosoftDataSqlClient'", error.InnerException.Message);
			Assert.Contains("Could not open a connection to SQL Server", error.GetBaseException().Message);
		}

		[Fact]
		public void JobDetailAndTriggerFollowStartOptions()
		{
			var options = new JobStartOptions { Title = "Nightly crawl", JobDefinitionId = 3, ParentItemId = 12 };
			options.CustomParameters["Full"] = true;
			options.EmailAddresses.Add("ops@example.org");
			var detail = RemoteJobEngine.CreateJobDetail("job-1", options, true);
			options.CustomParameters["Full"] = false;
			options.EmailAddresses.Clear();

			Assert.Equal("job-1", detail.Key.Name);
			Assert.Equal("Nightly crawl", detail.Description);
			Assert.Equal(typeof(QuartzJob), detail.JobType);
			Assert.True(detail.RequestsRecovery);
			Assert.False(RemoteJobEngine.CreateJobDetail("job-2", options, false).RequestsRecovery);
			var stored = detail.JobDataMap.GetJobParameters();
			Assert.Equal(3, stored.JobDefinitionId);
			Assert.Equal(12, stored.ParentItemId);
			Assert.Equal(true, stored.CustomParameters["Full"]);
			Assert.Equal(new[] { "ops@example.org" }, stored.EmailAddresses);

			// No schedule: one run at the given start.
			var start = new DateTime(2026, 3, 1, 2, 0, 0, DateTimeKind.Utc);
			var once = RemoteJobEngine.CreateJobTrigger(detail, options, start);
			Assert.Equal(detail.Key, once.JobKey);
			Assert.False(once is ICronTrigger);
			Assert.Equal(start, once.StartTimeUtc.UtcDateTime);
			Assert.Null(once.GetFireTimeAfter(once.StartTimeUtc));

			// A schedule: its raw format as the cron expression, misfires skipped.
			options.Schedule = new JobWorkSchedule("0 30 2 ? * MON-FRI");
			var cron = Assert.IsAssignableFrom<ICronTrigger>(RemoteJobEngine.CreateJobTrigger(detail, options, start));
			Assert.Equal(detail.Key, cron.JobKey);
			Assert.Equal("0 30 2 ? * MON-FRI", cron.CronExpressionString);
			Assert.Equal(MisfireInstruction.CronTrigger.DoNothing, cron.MisfireInstruction);
			var saturday = new DateTimeOffset(2030, 3, 2, 12, 0, 0, cron.TimeZone.GetUtcOffset(new DateTime(2030, 3, 2)));
			Assert.Equal(new DateTime(2030, 3, 4, 2, 30, 0), TimeZoneInfo.ConvertTime(cron.GetFireTimeAfter(saturday).Value, cron.TimeZone).DateTime);

			options.Schedule = new JobWorkSchedule("every night");
			Assert.Throws<FormatException>(() => RemoteJobEngine.CreateJobTrigger(detail, options, start));
		}

		[Fact]
		public void JobViewTakesScheduleStateAndStatusFromTriggerAndHistory()
		{
			var options = new JobStartOptions { Title = "Nightly crawl", JobDefinitionId = 3 };
			var detail = RemoteJobEngine.CreateJobDetail("job-1", options, false);
			var parameters = detail.JobDataMap.GetJobParameters();
			var scheduler = new Mock<IScheduler>();
			var paused = new TriggerKey("paused");
			scheduler.Setup(s => s.GetTriggerState(It.IsAny<TriggerKey>(), It.IsAny<CancellationToken>()))
				.ReturnsAsync((TriggerKey key, CancellationToken _) => key.Equals(paused) ? TriggerState.Paused : TriggerState.Normal);
			var completed = new JobHistoryItem { Id = 40, Status = JobStatus.Completed };

			// No trigger, no history.
			var bare = parameters.CreateJobData(detail, null, scheduler.Object, null);
			Assert.Equal("job-1", bare.Id);
			Assert.Equal("Nightly crawl", bare.Name);
			Assert.Equal("Nightly crawl", bare.StartOptions.Title);
			Assert.Equal(3, bare.StartOptions.JobDefinitionId);
			Assert.Same(scheduler.Object, bare.Scheduler);
			Assert.Null(bare.JobHistoryId);
			Assert.Null(bare.NextRun);
			Assert.Equal(JobStatus.NeverRan, bare.Status);

			// One-time trigger: no schedule, a completed run stays completed.
			var start = DateTime.UtcNow.AddHours(1);
			var once = RemoteJobEngine.CreateJobTrigger(detail, options, start);
			// As the scheduler does when it stores a trigger.
			((IOperableTrigger)once).ComputeFirstFireTimeUtc(null);
			var oneTime = parameters.CreateJobData(detail, once, scheduler.Object, completed);
			Assert.Null(oneTime.StartOptions.Schedule);
			Assert.Equal("One time", oneTime.ScheduleDescription);
			Assert.Equal(start, oneTime.NextRun);
			Assert.True(oneTime.Enabled);
			Assert.Equal(40, oneTime.JobHistoryId);
			Assert.Equal(JobStatus.Completed, oneTime.Status);

			// Paused cron trigger: its schedule, disabled, a completed run shown as never ran,
			// any other status kept.
			options.Schedule = new JobWorkSchedule("0 0 3 * * ?");
			var cron = (ICronTrigger)RemoteJobEngine.CreateJobTrigger(detail, options, start).GetTriggerBuilder().WithIdentity(paused).Build();
			var recurring = parameters.CreateJobData(detail, cron, scheduler.Object, completed);
			Assert.Equal("0 0 3 * * ?", recurring.StartOptions.Schedule.RawFormat);
			Assert.Equal(cron.GetExpressionSummary(), recurring.ScheduleDescription);
			Assert.False(recurring.Enabled);
			Assert.Equal(JobStatus.NeverRan, recurring.Status);
			var failed = parameters.CreateJobData(detail, cron, scheduler.Object, new JobHistoryItem { Id = 41, Status = JobStatus.Failed });
			Assert.Equal(JobStatus.Failed, failed.Status);
		}
	}
}
