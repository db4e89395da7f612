using System.IO;
using DorbeRex.Search.Logging;

/// <summary>
/// The code under test logs through 032, which a host configures once at start; the tests do the
/// same with a console-only configuration. Shared by the test projects (linked into each).
/// </summary>
static partial class Logging
{
	static readonly string Dir = Path.Combine(Path.GetTempPath(), typeof(Logging).Assembly.GetName().Name);

	static bool _done;

	/// <summary>Once per test run, whichever test class comes first (classes run in parallel).</summary>
	public static void Configure()
	{
		lock (Dir)
		{
			if (_done) return;
			Directory.CreateDirectory(Dir);
			File.WriteAllText(Path.Combine(Dir, "Logging.config"), "<log4net><root><level value=\"WARN\" /></root></log4net>");
			LogManager.Reconfigure(Path.Combine(Dir, "Logging.config"), Dir, false);
			_done = true;
		}
	}
}
