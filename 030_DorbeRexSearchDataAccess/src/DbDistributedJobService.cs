/*
 * Defines the job-item and service records used by distributed crawl jobs, plus a listener that
 * blocks callers while the SQL server is unreachable. A caller that hits a connection failure
 * calls WaitForWorkingConnection. The first such caller starts a background thread that tries to
 * open the connection every five seconds and logs each distinct error message once. Every caller
 * waits on a shared event until one attempt succeeds. Connection strings appear in the log only
 * with the password masked.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Newtonsoft.Json;
using DorbeRex.Search.DataAccess.DbImpl;
using DorbeRex.Search.Logging;
using DorbeRex.Search.Service.Interfaces;
using SyncToken = DorbeRex.Search.Service.Interfaces.V4.SyncToken;

namespace DorbeRex.Search.DataAccess
{
	public class DistributedJobItem
	{
		public int JobId { get; set; }

		public int ItemId { get; set; }

		public bool IsFolder { get; set; }

		public string Data { get; set; }

		public bool IsFailed { get; set; }

		public string StatusMessage { get; set; }

		public bool HasMorePages { get; set; }

        public bool IsCleanupRequest { get; set; }

		public int Depth { get; set; }

		public string UniqueHash { get; set; }

		public string TargetId { get; set; }

		public SyncToken? FailedPage { get; set; }

		public DateTime LastUpdate { get; set; }

		public int? LastFullCrawlId { get; set; }

		#region Fields used in joins

		/// <summary>
		/// An item counts as a root when it has no serialized state, or when its state names
		/// neither an item id nor a folder id. Each read deserializes Data again.
		/// </summary>
		public virtual bool IsRootItem
		{
			get
			{
				if (string.IsNullOrEmpty(Data))
					return true;

				CrawlItemState state = CrawlItemState.Deserialize(Data);
				return (String.IsNullOrEmpty(state.Id) && string.IsNullOrEmpty(state.FolderId));
			}
		}

		#endregion

		#region Fields set by results processor
		/// <summary>
		/// These properties are filled in while results are processed, not read from stored job
		/// data.
		/// </summary>
		public bool Existing { get; set; }
		public SyncToken NextEnumerationSyncToken { get; set; }

		public SyncToken NextAdditionalChangesSyncToken { get; set; }
		#endregion Fields set by results processor
	}

	public class LivingService
	{
		public int Id { get; set; }

		public string Url { get; set; }
	}

	public class SqlConnectionListener
	{
		#region Sql Connection Listener Thread

		/// <summary>
		/// Manual-reset, so one Set releases every waiting caller at once. The event stays
		/// signalled until the next outage resets it.
		/// </summary>
		private readonly ManualResetEvent sqlConnectionAvailable = new ManualResetEvent(false);

		private Thread sqlConnectionListenerThread = null;

		private readonly List<string> sqlErrorMessages = new List<string>();

		private string connectionString;

		private readonly object sync = new object();

		/// <summary>
		/// Only the first caller during an outage starts the listener thread, and later callers
		/// find it already running. The lock covers only the startup; every caller, including the
		/// first, then blocks outside the lock until the connection is back. The log's error list
		/// is cleared for each new outage.
		/// </summary>
		public void WaitForWorkingConnection(string connectionString, Exception ex)
		{
			lock (sync)
			{
				if (sqlConnectionListenerThread == null)
				{
					logger.Error(
						"Failed to connect to database server using connection string '" + HidePassword(connectionString) +
						"'. Connecting will be continuously retried, but only different error messages will be logged.");

					this.connectionString = connectionString;

					sqlErrorMessages.Clear();
					sqlConnectionAvailable.Reset();
					sqlConnectionListenerThread = new Thread(SqlConnectionListenerMethod);
					// A background thread, so it does not keep the process alive while it retries.
					sqlConnectionListenerThread.IsBackground = true;
					sqlConnectionListenerThread.Start(GetSqlConnectionErrorMessage(ex));
				}
			}

			// wait for SQL connection to become available - can't do anything
			sqlConnectionAvailable.WaitOne();
		}

		private void SqlConnectionListenerMethod(object state)
		{
			string errorMessage = (string)state;

			while (true)
			{
				// A message is logged only the first time it is seen in this outage, so repeated
				// identical failures every five seconds don't flood the log.
				if (!sqlErrorMessages.Contains(errorMessage))
				{
					logger.Error(errorMessage);
					sqlErrorMessages.Add(errorMessage);
				}

				try
				{
					using (SqlConnection sqlConnection = new SqlConnection(connectionString))
						sqlConnection.Open();

					logger.Warn("SQL connection '" + HidePassword(connectionString) + "' is available again");

					sqlConnectionAvailable.Set();
					// Clearing the thread lets the next failure start a fresh listener and reset
					// the event.
					sqlConnectionListenerThread = null;
					return;
				}
				catch (Exception exception)
				{
					errorMessage = GetSqlConnectionErrorMessage(exception);
				}

				Thread.Sleep(5000);
			}
		}

		/// <summary>
		/// Joins the messages of the exception and all its inner exceptions, one per line. If the
		/// outer exception is a SqlException with errors, their numbers are appended, for example "
		/// (SQL error numer(s): 1,2)".
		/// </summary>
		private string GetSqlConnectionErrorMessage(Exception ex)
		{
			StringBuilder sb = new StringBuilder();

			Exception e = ex;
			while (e != null)
			{
				sb.AppendLine(e.Message);
				e = e.InnerException;
			}

			SqlException sqlException = ex as SqlException;
			if (sqlException != null && sqlException.Errors.Count > 0)
			{
				List<int> sqlNumbers = new List<int>();
				foreach (SqlError sqlError in sqlException.Errors)
					sqlNumbers.Add(sqlError.Number);

				sb.Append(" (SQL error numer(s): " + String.Join(",", sqlNumbers) + ")");
			}

			return sb.ToString();
		}

		/// <summary>
		/// Rebuilds the connection string with any password replaced by asterisks. If the string
		/// cannot be parsed, it returns an empty string so nothing is leaked into the log.
		/// </summary>
		private static string HidePassword(string value)
		{
			try
			{
				SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder(value);
				if (!string.IsNullOrEmpty(builder.Password))
					builder.Password = "*****";

				return builder.ConnectionString;
			}
			catch (Exception)
			{
				return string.Empty;
			}
		}

		#endregion

		private static ILogger logger = LogManager.GetLogger(typeof(SqlConnectionListener));
	}
}
