/*
 * Holds one log entry, with job identity, message, source and timestamps, as settable properties
 * on ItemBase, with the log level stored as text.
 */
using System;
using DorbeRex.Search.Logging;

namespace DorbeRex.Search.DataAccess
{
	public class LogItem : ItemBase
	{
		/// <summary>
		/// The constructor is internal, so only code in this assembly can create entries.
		/// </summary>
		internal LogItem() : base()
		{
		}

		public string Job { get; set; }
		public string Message { get; set; }
		public string Source { get; set; }
		/// <summary>
		/// The level is only a view over LogLevelString: reading it parses that string each time,
		/// and writing it stores the enum name.
		/// </summary>
		public LogLevel LogLevel { get { return EnumHelper.Parse<LogLevel>(LogLevelString); } set { LogLevelString = value.ToString(); } }

		public string LogLevelString { get; set; }

		public string JobId { get; set; }
		public int JobRun { get; set; }

		public DateTime CreatedAt { get; set; }
		public long CreatedAtMs { get; set; }
	}
}
