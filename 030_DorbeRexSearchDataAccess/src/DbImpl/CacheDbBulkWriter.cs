/*
 * Batches parameterized SQL statements into one command per connection round-trip for the cache
 * database. Callers append statements with {n} placeholders. These are replaced by generated
 * parameter names, and values already seen in the batch reuse their parameter. When the next
 * statement would push the text past 65000 characters, or the parameter count to 2098, the pending
 * batch runs first. Flush must be called at the end to run whatever remains.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using DorbeRex.Search.Logging;
using Microsoft.Data.SqlClient;

namespace DorbeRex.Search.DataAccess.DbImpl
{
	public class CacheDbBulkWriter
	{
		public const int _maxSqlStatementLength = 65000; //64k bytes
		public const int _maxInsertValuesRowCount = 1000; //max value is 1000 rows
		private const int _maxSqlCommandParameterCount = 2098; //max value is 2100 - 2098 left for safety

		private static readonly ILogger _logger = LogManager.GetLogger(typeof(CacheDbBulkWriter));

		private readonly string _cacheDbSqlConnectionString;
		private readonly StringBuilder _statementsBuilder = new StringBuilder(_maxSqlStatementLength);
		/// <summary>
		/// Keyed by value so that equal values share one parameter, such as the same id used in
		/// many rows. A null value cannot be a key and throws.
		/// </summary>
		private readonly Dictionary<object, SqlParameter> _parametersByValue = new Dictionary<object, SqlParameter>();

		public CacheDbBulkWriter(string cacheDbSqlConnectionString)
		{
			_cacheDbSqlConnectionString = cacheDbSqlConnectionString;
		}

		public static int MaxSqlStatementLength
		{
			get { return _maxSqlStatementLength; }
		}

		public static int MaxInsertValuesRowCount
		{
			get { return _maxInsertValuesRowCount; }
		}

		public void AppendStatement(string statement, params object[] parameterValues)
		{
			// For example, with 64,900 characters buffered, a 200-character statement gives
			// 65,100, so the buffered batch runs before this one is added. If that run throws, the
			// finally still empties the buffer, so those statements are lost, and the new
			// statement is not appended.
			if (_statementsBuilder.Length + statement.Length > MaxSqlStatementLength ||
				_parametersByValue.Count + parameterValues.Length >= _maxSqlCommandParameterCount)
			{
				try
				{
					ExecuteStatement();
				}
				finally
				{
					_statementsBuilder.Clear();
					_parametersByValue.Clear();
				}
			}

			List<string> sqlParameterNameList = new List<string>(); 

			foreach (object parameterValue in parameterValues)
			{
				SqlParameter sqlParameter;
				if (!_parametersByValue.TryGetValue(parameterValue, out sqlParameter))
				{
					// The name index is the count of distinct values so far, which keeps names
					// unique within one batch, such as @Parameter_0, @Parameter_1.
					sqlParameter = new SqlParameter(string.Format("@Parameter_{0}", _parametersByValue.Count), parameterValue);
					_parametersByValue.Add(parameterValue, sqlParameter);
				}

				sqlParameterNameList.Add(sqlParameter.ParameterName);
			}
		
			// The statement is a format string, so any literal braces in it must be doubled.
			// Placeholder {0} gets the name for the first value passed, {1} for the second, and so
			// on.
			_statementsBuilder.Append(string.Format(statement, sqlParameterNameList.Select(p => (object) p).ToArray())); 
			_statementsBuilder.Append("\n");
		}

		private int ExecuteStatement()
		{
			// The trailing separator is trimmed. An empty buffer returns 0 without opening a
			// connection.
			string insertStatement = _statementsBuilder.ToString().TrimEnd('\n');

			int result = 0;

			if (String.IsNullOrEmpty(insertStatement))
			{
				return result;
			}

			using (SqlConnection sqlConnection = OpenSqlConnection())
			{
				SqlCommand sqlCommand = new SqlCommand(insertStatement, sqlConnection);
				sqlCommand.Parameters.AddRange(_parametersByValue.Values.ToArray());

				try
				{
					_logger.Trace("ExecuteInsertStatement: Executing SQL command: {0}.", sqlCommand.CommandText);
					result = sqlCommand.ExecuteNonQuery();
					_logger.Trace("ExecuteInsertStatement: SQL command execution result: {0}.", result);
				}
				catch(Exception ex)
				{
					_logger.Warn("Failed to execute statement: " + sqlCommand.CommandText, ex);
					throw;
				}
			}
			return result;
		}

		public void Flush()
		{
			try
			{
				// The buffer is emptied even when execution throws, so the writer can be reused
				// for a new batch.
				if (_statementsBuilder.Length > 0)
				{
					ExecuteStatement();
				}
			}
			finally
			{
				_statementsBuilder.Clear();
				_parametersByValue.Clear();
			}
		}

		private SqlConnection OpenSqlConnection()
		{
			SqlConnection sqlConnection = new SqlConnection(_cacheDbSqlConnectionString);
			sqlConnection.OpenWithRetry();

			return sqlConnection;
		}
	}
}
