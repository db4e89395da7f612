using System.IO;
using DorbeRex.Search.Logging;
using DorbeRex.Search.DataAccess;

namespace Security.Tests
{
	/// <summary>
	/// The directories log through 032, which a host configures once at start; the tests do the
	/// same with a console-only configuration. Config builds a stored configuration as the
	/// configuration service hands it to TargetDirectoryFactory.
	/// </summary>
	static class Logging
	{
		static readonly string Dir = Path.Combine(Path.GetTempPath(), "security-tests");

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

		/// <summary>
		/// A configuration whose target directory has the type, login, password (stored encrypted)
		/// and settings given as name/value pairs.
		/// </summary>
		public static ConfigurationItem Config(string type, string login, string password, params string[] settings)
		{
			var directory = new TargetDirectorySettings { Type = type, Login = login, Password = PasswordEncryption.Encrypt(password) };
			for (int i = 0; i + 1 < settings.Length; i += 2)
				directory.AdditionalSettings[settings[i]] = settings[i + 1];
			return new ConfigurationItem { TargetDirectory = directory };
		}
	}
}
