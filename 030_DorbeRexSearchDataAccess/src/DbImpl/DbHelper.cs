/*
 * Shared static helpers for SQL work: two retry mechanisms, a null-tolerant string conversion,
 * JSON handling of property values and the command timeout lookup. ExecuteCommand retries one
 * non-query command with growing sleeps, and ExecuteBatchCommand repeats it until no rows are
 * affected. AutomaticRetry instead runs any action under the shared Polly policy. The serialize
 * and deserialize methods share one settings builder, so enums round-trip as their names.
 */
using DorbeRex.Search.Logging;
using System.Data;
using System;
using Microsoft.Data.SqlClient;
using System.Threading;
using Polly;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.Configuration;

namespace DorbeRex.Search.DataAccess.DbImpl
{
    public static class DbHelper
    {
        private static readonly ILogger m_Logger = LogManager.GetLogger(typeof(DbHelper));

        /// <summary>
        /// Retries only SqlExceptions numbered 1205 or 3617, up to four times after the first try,
        /// waiting 5, 10, 20 and 40 seconds. A further failure, or any other exception, reaches the
        /// caller, and each retry is reported on the console, not the logger.
        /// </summary>
        private static Policy sqlCommandPolociy =
                            Policy.Handle<SqlException>(sqlException =>
                            sqlException.Number == 1205 || sqlException.Number == 3617)
                                  .WaitAndRetry(new[]
                                  {
            TimeSpan.FromSeconds(5),
            TimeSpan.FromSeconds(10),
            TimeSpan.FromSeconds(20),
            TimeSpan.FromSeconds(40)
                                  },
                                  (ex, timeSpan) =>
                                  {
                                      Console.WriteLine(string.Format("Exception occured during the execution of an SQL statement ({0}). It will be retried again in {1} seconds.", ex.Message, timeSpan.TotalSeconds));
                                  });

        private const int COMMAND_TIMEOUT = 5000; 

        /// <summary>
        /// Makes at most four attempts, and result counts attempts rather than rows. SqlExceptions
        /// numbered 1205 or 1204 sleep 2000 ms times the attempt number (2, 4, 6, then 8 s) before
        /// the next try, and all other SqlExceptions are rethrown at once. On success it returns
        /// the affected-row count of that attempt.
        /// </summary>
        public static int ExecuteCommand(IDbCommand cmd, Logging.ILogger logger = null)
        {
            logger = logger ?? m_Logger;
            int result = 0;
            string strDanLockMsg = "";

            logger.Trace("ExecuteCommand: sql query={0}", cmd.CommandText);
            const int maxRetries = 4;
            while (result < maxRetries)
            {
                try
                {
                    result++;
                    return cmd.ExecuteNonQuery();

                }
                catch (SqlException sqlException)
                {
                    strDanLockMsg = sqlException.Message;
                    if (sqlException.Number == 1205 || sqlException.Number == 1204)
                    {
                        logger.Trace("ExecuteCommand: SQL Retry " + result.ToString() + ":" + strDanLockMsg);
                        System.Threading.Thread.Sleep(2000 * result);
                    }
                    else
                    {
                        throw;
                    }
                }
                catch (Exception ex) 
                {
                    m_Logger.Debug("[ExecuteCommand] Exception caught.", ex);
                    strDanLockMsg = ex.Message;
                    // ToString includes inner exceptions, and lowering it makes the match
                    // case-insensitive.
                    if (ex.ToString().ToLower().Contains("rerun the transaction"))
                    {
                        logger.Trace("ExecuteCommand: SQL Retry " + result.ToString() + ":" + strDanLockMsg);
                        System.Threading.Thread.Sleep(2000 * result);
                    }
                    else
                        throw;
                }
            }

            // Reached only after the fourth retriable failure and its 8-second sleep.
            throw new ApplicationException("Failed to execute SQL Command:" + strDanLockMsg);
        }
        /// <summary>
        /// Reruns the same command until a run reports zero or fewer rows and returns the sum. For
        /// example, runs affecting 1000, 1000, 300 and 0 rows return 2300.
        /// </summary>
        public static int ExecuteBatchCommand(IDbCommand command)
        {
            m_Logger.Trace("[ExecuteBatchDeleteCommand] called.");
            int commandCounter = 0;
            int result;
            do
            {
                result = DbHelper.ExecuteCommand(command, m_Logger);
                m_Logger.Trace("[ExecuteBatchDeleteCommand] Processed rows: {0}.", result);
                commandCounter += result;
            } while (result > 0);
            m_Logger.Trace("[ExecuteBatchDeleteCommand] finished, returning total processed rows: {0}.", commandCounter);
            return commandCounter;
        }
        /// <summary>
        /// Null, DBNull and a null ToString result all become an empty string.
        /// </summary>
        public static string MyToString(this object obj)
        {
            if (obj == null)
                return "";

            if (System.Convert.IsDBNull(obj))
                return "";

            return obj?.ToString() ?? "";
        }

        /// <summary>
        /// The whole action is rerun on each retry, so it must be repeatable from its start.
        /// </summary>
        public static void AutomaticRetry(Action sqlAction)
        {
            sqlCommandPolociy.Execute(sqlAction);
        }

        public static void RetryOnDeadlock(Action sqlAction) => AutomaticRetry(sqlAction);

        internal static string SerializeProperty(object property)
        {
            var dbProperty = string.Empty;
            if (property == null)
                return null;
            dbProperty = JsonConvert.SerializeObject(property, GetJsonSerializerSettings());
            return dbProperty;
        }

        internal static T DeserializeProperty<T>(string dbProperty)
        {
            var property = JsonConvert.DeserializeObject<T>(dbProperty, GetJsonSerializerSettings());
            return property;
        }

        /// <summary>
        /// StringEnumConverter writes enums as names, and DeserializeProperty reads them back with
        /// these same settings.
        /// </summary>
        private static JsonSerializerSettings GetJsonSerializerSettings()
        {
            var jsonSettings = new JsonSerializerSettings();
            jsonSettings.Converters.Add(new StringEnumConverter());
            return jsonSettings;
        }

        /// <summary>
        /// A non-numeric DBCommandTimeout setting makes int.Parse throw; without the setting, 5000
        /// is returned.
        /// </summary>
        public static int GetCommandTimeout()
        {
            if (ConfigurationManager.AppSettings["DBCommandTimeout"] != null)
                return int.Parse(ConfigurationManager.AppSettings["DBCommandTimeout"]);
            return COMMAND_TIMEOUT;
        }
    }
}
