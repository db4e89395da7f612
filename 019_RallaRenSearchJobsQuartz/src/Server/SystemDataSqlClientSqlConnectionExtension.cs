/*
 * Opens SQL connections and, when retry is enabled, keeps retrying after InvalidOperationException
 * or SqlException instead of failing. Between attempts, the connection is closed and the thread
 * waits on a listener shared by every caller using the same connection string. A SqlException
 * whose number is in authenticationErrorNumbers ends the loop by rethrowing.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;

using DorbeRex.Search.DataAccess;

namespace RallaRen.Search.Jobs.Quartz.Server
{    
    public static class SystemDataSqlClientSqlConnectionExtension
    {
        private static readonly HashSet<int> authenticationErrorNumbers = new HashSet<int> { 18456 };

        private static Dictionary<string, SqlConnectionListener> listeners = new Dictionary<string, SqlConnectionListener>();
        
        public static bool IsRetryEnabled { get; set; }

        /// <summary>
        /// Returns only once Open succeeds. With IsRetryEnabled false, the first failure propagates
        /// unchanged.
        /// </summary>
        public static void OpenWithRetry(this SqlConnection connection)
        {
            while (true)
            {
                try
                {
                    connection.Open();
                    break;
                }
                catch (InvalidOperationException ex)
                {
                    if (!IsRetryEnabled) throw;

                    connection.Close();

                    Wait(connection, ex);
                }
                catch (SqlException ex)
                {
                    if (!IsRetryEnabled) throw;

                    connection.Close();

                    if (authenticationErrorNumbers.Contains(ex.Number))
                    {
                        throw;
                    }
                    else
                    {
                        Wait(connection, ex);
                    }
                }
            }
        }

        private static void Wait(SqlConnection connection, Exception ex)
        {
            SqlConnectionListener listener = null;

            lock (listeners)
            {
                // One listener is created per connection string on its first failure. The lock
                // only guards the dictionary, and the wait below runs outside it, so waits on
                // different strings do not block each other.
                if (!listeners.TryGetValue(connection.ConnectionString, out listener))
                {
                    listener = new SqlConnectionListener();
                    listeners.Add(connection.ConnectionString, listener);
                }
            }

            listener.WaitForWorkingConnection(connection.ConnectionString, ex);
        }
    }
}
