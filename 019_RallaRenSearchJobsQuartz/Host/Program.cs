namespace RallaRen.Search.Jobs.Quartz.Host
{
	using DorbeRex.Search.DataAccess.Providers;
	using DorbeRex.Search.Logging;
	using global::Quartz.Impl;
	using Microsoft.Data.SqlClient;
	using Mono.Unix;
	using Mono.Unix.Native;
	using System;
	using System.Collections.Specialized;
	using System.Configuration;
	using System.Diagnostics;
	using System.IO;
	using System.Linq;

	/// <summary>
	/// Starts the Quartz scheduler from the quartz section of App.config (StartupPlugin and the
	/// SQL Server job store among its settings) and runs it until SIGINT or SIGTERM.
	/// </summary>
	internal static class Program
	{
		private static int Main()
		{
			CreatePerformanceCounterCategories();

			// The data access classes log from their first use; StartupPlugin later points logging at
			// its own file.
			LogManager.Reconfigure(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Logging.config"), Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Logs"), false);

			// StartupPlugin and the scheduler's store wait forever for an unreachable database
			// (retry on open), so its reachability is checked once, before anything starts.
			var quartzProperties = (NameValueCollection)ConfigurationManager.GetSection("quartz");
			var connectionString = new SecuredDalServiceFactory(quartzProperties["quartz.dataSource.default.connectionString"]).GetConnectionString();
			try
			{
				using (var connection = new SqlConnection(connectionString))
					connection.Open();
			}
			catch (Exception ex)
			{
				var builder = new SqlConnectionStringBuilder(connectionString);
				Console.Error.WriteLine($"Scheduler not started: cannot reach the configuration database '{builder.InitialCatalog}' on '{builder.DataSource}': {ex.Message}");
				return 1;
			}

			var scheduler = new StdSchedulerFactory().GetScheduler().GetAwaiter().GetResult();
			scheduler.Start().GetAwaiter().GetResult();
			Console.WriteLine($"Scheduler '{scheduler.SchedulerName}' ({scheduler.SchedulerInstanceId}) started; stop with Ctrl+C or SIGTERM.");

			UnixSignal.WaitAny(new[] { new UnixSignal(Signum.SIGINT), new UnixSignal(Signum.SIGTERM) });
			scheduler.Shutdown(true).GetAwaiter().GetResult();
			Console.WriteLine("Scheduler stopped.");
			return 0;
		}

		/// <summary>
		/// The performance counter categories of Search.Performance, created as 005's Global.asax
		/// creates them: StartupPlugin's PerformanceCounterWrapper needs them, and on Mono they live
		/// only as long as the process that made them.
		/// </summary>
		private static void CreatePerformanceCounterCategories()
		{
			if (PerformanceCounterCategory.Exists("RallaRen Connectivity Hub Jobs"))
				return;
			var jobCounters = new CounterCreationDataCollection();
			foreach (string name in Enum.GetNames(typeof(global::Search.Performance.ChPerformanceCounterType)).Where(n => n != "CrawlJobsCount"))
				jobCounters.Add(new CounterCreationData(System.Text.RegularExpressions.Regex.Replace(name, "(?<!^)(?=[A-Z])", " "), "", PerformanceCounterType.NumberOfItems64));
			PerformanceCounterCategory.Create("RallaRen Connectivity Hub Jobs", "", PerformanceCounterCategoryType.MultiInstance, jobCounters);
			PerformanceCounterCategory.Create("RallaRen Connectivity Hub Job Service", "", PerformanceCounterCategoryType.MultiInstance,
				new CounterCreationDataCollection { new CounterCreationData("Crawl Jobs Count", "", PerformanceCounterType.NumberOfItems64) });
		}
	}
}
