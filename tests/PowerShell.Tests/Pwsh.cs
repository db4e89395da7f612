using System;
using System.Diagnostics;
using System.IO;

namespace PowerShell.Tests
{
	/// <summary>
	/// Runs a script in PowerShell 7 (the dotnet tool that run/powershell-setup.sh installs) after
	/// Scripts/Prelude.ps1, which imports the module from the install folder the setup lays out.
	/// </summary>
	static class Pwsh
	{
		static readonly string Repo = FindRepo();
		static readonly Lazy<string> Install = new Lazy<string>(Setup);
		static readonly string Scripts = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Scripts");

		/// <summary>The script's output and error records, as the console shows them.</summary>
		public static string Run(string script)
		{
			var file = Path.Combine(Path.GetTempPath(), "pwsh-test-" + Guid.NewGuid().ToString("N") + ".ps1");
			File.WriteAllText(file, ". '" + Path.Combine(Scripts, "Prelude.ps1") + "' '" + Install.Value + "'\n" + script);
			try { return Start(Path.Combine(Repo, "site", "run", "PowerShell", "pwsh", "pwsh"), "-NoProfile -NonInteractive -File \"" + file + "\"", out _); }
			finally { File.Delete(file); }
		}

		static string Setup()
		{
			var output = Start("bash", "\"" + Path.Combine(Repo, "run", "powershell-setup.sh") + "\"", out var exitCode);
			if (exitCode != 0) throw new InvalidOperationException("run/powershell-setup.sh failed: " + output);
			return Path.Combine(Repo, "site", "run", "PowerShell", "Install");
		}

		static string Start(string program, string arguments, out int exitCode)
		{
			var start = new ProcessStartInfo(program, arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
			start.Environment["NO_COLOR"] = "1";
			start.Environment["POWERSHELL_TELEMETRY_OPTOUT"] = "1";
			start.Environment["POWERSHELL_UPDATECHECK"] = "Off";
			using (var process = Process.Start(start))
			{
				var stdout = process.StandardOutput.ReadToEndAsync();
				var stderr = process.StandardError.ReadToEndAsync();
				if (!process.WaitForExit(120000)) { process.Kill(); throw new TimeoutException(program + " " + arguments); }
				process.WaitForExit();
				exitCode = process.ExitCode;
				return stdout.Result + stderr.Result;
			}
		}

		static string FindRepo()
		{
			var repo = AppDomain.CurrentDomain.BaseDirectory;
			while (!File.Exists(Path.Combine(repo, "RallaRen.Search.slnx")))
				repo = Path.GetDirectoryName(repo.TrimEnd(Path.DirectorySeparatorChar));
			return repo;
		}
	}
}
