/*
 * Runs commands against the logging table on a connection handed in by the caller, opening it on
 * demand and closing it after each operation.
 */
using System;

using System.Data;
using Microsoft.Data.SqlClient;
using DorbeRex.Search.DataAccess.DbImpl;


namespace DorbeRex.Search.DataAccess
{
    public class LogHelper : ILogHelper
    {               
            public SqlConnection DBConnection { get; private set;}
            
            public LogHelper(SqlConnection dbConnection) { 
                DBConnection = dbConnection; 
            }

            /// <summary>
            /// Opens the connection only if it is not already open, then runs the delegate. The
            /// finally block closes the connection even when the delegate throws, and it also
            /// closes a connection that arrived already open.
            /// </summary>
            private T RunInSQL<T>(Func<T> whattoRun)
            {
                if (DBConnection.State != System.Data.ConnectionState.Open)
                    DBConnection.OpenWithRetry();
                try
                {
                    return whattoRun();
                }
                finally
                {
                    DBConnection.Close();
                }
            }

           
            /// <summary>
            /// Deletes every logging row for the job in one statement with no row limit. The
            /// affected row count comes back out of RunInSQL, but Purge discards it.
            /// </summary>
            public void Purge(int jobId)
            {         
                RunInSQL(() =>
                {
                    var sql = "Delete from  logging " +
                            "where jobId=@jobId";
                    using (var cmd = new SqlCommand(sql, DBConnection))
                    {
                        cmd.CommandType = System.Data.CommandType.Text;
                        cmd.Parameters.AddWithValue("@jobId", jobId);
                        return cmd.ExecuteNonQuery();                                                 
                    };
                }); 
            }
    }
}
