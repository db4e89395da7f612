using System;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Quartz.Impl;
using RallaRen.Search.JobFramework.CrawlJobs;
using RallaRen.Search.Jobs.Quartz.Server;
using Xunit;

namespace Jobs.Tests
{
	/// <summary>
	/// The scheduler's console start (019 Host) as run by hand, with its configuration database
	/// (SQL Server at 127.0.0.1, as in its App.config) not there.
	/// </summary>
	public class SchedulerStartTests
	{
		static readonly string Exe = Path.Combine(JobFailureEmailTests.Repo, "019_RallaRenSearchJobsQuartz", "Host", "bin", "Debug", "net48", "RallaRen.Search.Jobs.Quartz.Host.exe");

		[Fact]
		public void StartWithoutSqlServerExitsNonZeroWithClearError()
		{
			var exe = Exe;
			var start = new ProcessStartInfo("mono", "\"" + exe + "\"")
			{
				WorkingDirectory = Path.GetDirectoryName(exe),
				UseShellExecute = false,
				RedirectStandardOutput = true,
				RedirectStandardError = true,
			};

			using (var process = Process.Start(start))
			{
				var stdout = process.StandardOutput.ReadToEndAsync();
				var stderr = process.StandardError.ReadToEndAsync();
				var exited = process.WaitForExit(60000);
				if (!exited) process.Kill();

				Assert.True(exited, "the start did not exit within 60 s");
				Assert.NotEqual(0, process.ExitCode);
				Assert.Contains("Scheduler not started: cannot reach the configuration database 'ConnectivityHub' on '127.0.0.1'", stderr.Result);
				Assert.DoesNotContain("started;", stdout.Result);
			}
		}

		/// <summary>
		/// The Host's start (its Main, which stops at the missing configuration database) leaves the
		/// performance counter categories in the process, and StartupPlugin, given a scheduler, gets
		/// past its counters and threads to the job services' table (JobServices), where it waits for
		/// the database. Run in an application domain of its own with the Host's App.config, as the
		/// plug-in's data access, threads and SQL retry are statics of their domain; the domain is left
		/// to the end of the run (Mono does not unload it while the plug-in's threads wait).
		/// </summary>
		[Fact]
		public void TheHostsStartupPluginGetsPastThePerformanceCountersToTheDatabase()
		{
			Assert.True(File.Exists(Path.Combine(Path.GetDirectoryName(Exe), "..\\Logging.config")), "no ..\\Logging.config for StartupPlugin beside the Host");
			var domain = AppDomain.CreateDomain("Host", null, new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory, ConfigurationFile = Exe + ".config" });

			Assert.Equal(1, domain.ExecuteAssembly(Exe));
			domain.DoCallBack(StartPlugin);

			Assert.Equal("waiting for the database", domain.GetData("plugin"));
		}

		static void StartPlugin()
		{
			var scheduler = new StdSchedulerFactory(new NameValueCollection { { "quartz.scheduler.instanceName", "Host test" } }).GetScheduler().GetAwaiter().GetResult();
			var initialization = new StartupPlugin().Initialize("startup", scheduler);

			// The sync thread is the last step before the database call.
			SpinWait.SpinUntil(() => initialization.IsCompleted || JobItemSyncThread.Instance != null, 30000);
			AppDomain.CurrentDomain.SetData("plugin", initialization.Exception?.ToString()
				?? (CrawlJob.PerformanceCounterWrapper != null && JobItemSyncThread.Instance != null ? "waiting for the database" : "not started"));
		}
	}
}
