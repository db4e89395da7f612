/*
 * Opens a SQL Server connection for a cache database description through OpenWithRetry and hands
 * the open connection to the caller, who owns it and must dispose it. On any failure it throws
 * CacheDbConnectionFailedException, which carries the original exception and the connection string
 * with any password replaced by asterisks.
 */
using System;
using System.Security.Principal;
using Microsoft.Data.SqlClient;

namespace DorbeRex.Search.DataAccess.DbImpl
{
    public static class CacheDbConnectionHelper
    {
        public class CacheDbConnectionFailedException : Exception
        {
            public CacheDbConnectionFailedException(string message, Exception innerException)
                : base(message, innerException)
            {
            }
        }

        public static SqlConnection OpenConnection(DatabaseConnectionItem cdb)
        {
            try
            {
                string connString = cdb.ConnectionString;
                var conn = new SqlConnection(connString);
                conn.OpenWithRetry();

                return conn;
            }
            catch (Exception e)
            {
                string user = null;
                if (cdb.DatabaseAuthenticationType == DatabaseAuthenticationType.Impersonate)
                {
                    user = cdb.UserId;
                }
                else
                {
                    var currentUser = WindowsIdentity.GetCurrent();
                    if (currentUser != null)
                        user = currentUser.Name;
                }

                // The connection string is parsed again so the password can be masked before the
                // text goes into the exception message; an empty or missing password is left as it
                // is.
                var connBuilder = new SqlConnectionStringBuilder(cdb.ConnectionString);

                if (!string.IsNullOrEmpty(connBuilder.Password))
                    connBuilder.Password = "***";

                throw new CacheDbConnectionFailedException("Connection to Cache DB failed! Datebase Server=" + connBuilder.ConnectionString, e);
            }
        }
    }
}
