/*
 * Opens SQL connections through OpenWithRetry and turns two SQL Server error numbers into
 * exceptions that carry guidance text. When IsRetryEnabled is set, opening runs under a Polly
 * policy that waits ten seconds and retries without limit on any SqlException whose number is not
 * in the authentication list. A SqlException that escapes goes through WrapSqlException. 4060
 * becomes CustomDatabaseConnectionException, 18456 becomes CustomLoginException, and other numbers
 * are thrown as the original exception.
 */
using DorbeRex.Search.Logging;
using Microsoft.Data.SqlClient;
using Polly;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DorbeRex.Search.DataAccess
{
    public static class SqlConnectionExtension
    {
        private static readonly ILogger _logger = LogManager.GetLogger(typeof(SqlConnectionExtension));

        /// <summary>
        /// Error numbers the policy lets through at once instead of retrying; 18456 is the SQL
        /// Server login failure.
        /// </summary>
        private static readonly HashSet<int> authenticationErrorNumbers = new HashSet<int>
        {
            18456
        };

        /// <summary>
        /// The lambda ignores the attempt number, so every wait is ten seconds. The 10 in the log
        /// text is a literal and is not read from the policy.
        /// </summary>
        private static Policy sqlConnectionPolicy = Policy.Handle<SqlException>(sqlException => !authenticationErrorNumbers.Contains(sqlException.Number))
                                                          .WaitAndRetryForever(retryAttemp => TimeSpan.FromSeconds(10), onRetry: (ex, waitTime) => _logger.Error($"Exception occured during the execution of an SQL statement ({ex.Message}). It will be retried in {10} seconds."));

        public static bool IsRetryEnabled { get; set; }

        public static void OpenWithRetry(this SqlConnection connection)
        {
            try
            {
                // With retry on, a 4060 error is retried like any other non-login number, so only
                // 18456 reaches the wrapping below. With retry off, the first SqlException is
                // wrapped. Exceptions of other types pass through untouched.
                if (IsRetryEnabled)
                    sqlConnectionPolicy.Execute((Action)connection.Open);
                else
                    connection.Open();
            }
            catch (SqlException ex)
            {
                throw WrapSqlException(ex);
            }

        }

        public class CustomDatabaseConnectionException : Exception
        {
            public CustomDatabaseConnectionException(string message, Exception innerException) : base(message, innerException)
            {
            }
        }

        public class CustomLoginException : Exception
        {
            public CustomLoginException(string message, Exception innerException) : base(message, innerException)
            {
            }
        }

        /// <summary>
        /// Maps by SqlException.Number. The custom exceptions keep the original as InnerException
        /// so its details are not lost.
        /// </summary>
        private static Exception WrapSqlException(SqlException ex)
        {
            switch (ex.Number)
            {
                case 4060:
                    return WrapDatabaseConnectionException(ex);
                case 18456: 
                    return WrapLoginException(ex);
                default:
                    return ex;
            }
        }

        private static Exception WrapDatabaseConnectionException(SqlException ex)
        {
            string customMessage = "Connection to the database failed because the specified database does not exist or cannot be accessed. ";
            customMessage += "Possible steps to fix the issue: ";
            customMessage += "1. Verify the database name is correct. ";
            customMessage += "2. Create the database if it does not exist. ";

            return new CustomDatabaseConnectionException(customMessage, ex);
        }

        private static Exception WrapLoginException(SqlException ex)
        {
            string customMessage = "Connection to the database failed due to incorrect login credentials. ";
            customMessage += "Possible steps to fix the issue: ";
            customMessage += "1. Check the login credentials and ensure they are correct. ";
            customMessage += "2. Verify that the login has sufficient permissions. ";

            return new CustomLoginException(customMessage, ex);
        }
    }
}
