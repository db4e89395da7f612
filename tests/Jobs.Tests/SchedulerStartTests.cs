using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Jobs.Tests
{
	/// <summary>
	/// The scheduler's console start (019 Host) as run by hand, with its configuration database
	/// (SQL Server at 127.0.0.1, as in its App.config) not there.
	/// </summary>
	public class SchedulerStartTests
	{
		[Fact]
		public void StartWithoutSqlServerExitsNonZeroWithClearError()
		{
			var repo = AppDomain.CurrentDomain.BaseDirectory;
			while (!File.Exists(Path.Combine(repo, "RallaRen.Search.slnx")))
				repo = Path.GetDirectoryName(repo.TrimEnd(Path.DirectorySeparatorChar));
			var exe = Path.Combine(repo, "019_RallaRenSearchJobsQuartz", "Host", "bin", "Debug", "net48", "RallaRen.Search.Jobs.Quartz.Host.exe");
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
	}
}
