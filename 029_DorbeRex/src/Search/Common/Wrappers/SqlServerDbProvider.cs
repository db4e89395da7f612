/*
 * Implements the provider rules for SQL Server, where commands use named @ parameters. It fills a
 * SqlConnectionStringBuilder from the connection settings and login. For each known token present
 * in the command text, it adds one parameter with that name and leaves the text unchanged, so a
 * name used several times still gets a single parameter.
 */
namespace DorbeRex.Search.Common.Wrappers
{
    using Microsoft.Data.SqlClient;
    using System;
    using System.Data;
    using System.Data.Common;

    public class SqlServerDbProvider : Interfaces.IDbProvider
    {
        public void SetConnectionString(DbConnectionStringBuilder csb, ConnectionInformation connInfo)
        {
            // The builder must have come from the SqlClient factory; any other type throws
            // InvalidCastException here.
            SqlConnectionStringBuilder sqlCsb = (SqlConnectionStringBuilder) csb;

            // Basic mode sets only server and database; otherwise the whole configured string
            // replaces the builder's contents.
            if (connInfo.ConnectivityMode == DataAccess.ConnectivityMode.Basic)
            {
                sqlCsb.DataSource = connInfo.ServerName;
                sqlCsb.InitialCatalog = connInfo.DatabaseName;
            }
            else
            {
                csb.ConnectionString = connInfo.ConnectionString;
            }

            // Runs after the connection string is set, so the login settings apply on top of it.
            SetAuthenticationType(connInfo, sqlCsb);
        }

        private void SetAuthenticationType(ConnectionInformation connInfo, SqlConnectionStringBuilder sqlCsb)
        {
            // ServiceAccount uses integrated security, AlternateCredentials sets user and
            // password, and any other mode leaves the builder's login as it is.
            switch (connInfo.DBLogin.AuthenticationType)
            {
                case DataAccess.AuthenticationMode.ServiceAccount:
                    sqlCsb.IntegratedSecurity = true;
                    break;
                case DataAccess.AuthenticationMode.AlternateCredentials:
                    sqlCsb.UserID = connInfo.DBLogin.UserAccount;
                    sqlCsb.Password = connInfo.DBLogin.Password;
                    break;
            }
        }

        public void SetIdParams(IDbCommand comd, string id, string subid)
        {
            // Only Contains is used, so the four id tokens are checked independently and each may
            // add a parameter.
            if (comd.CommandText.Contains("@I_SPW_ID"))
            {
                IDataParameter p = comd.CreateParameter();
                p.ParameterName = "@I_SPW_ID";
                p.DbType = DbType.Int64;
                // long.Parse throws FormatException when an integer token gets a non-numeric id.
                p.Value = long.Parse(id);
                comd.Parameters.Add(p);
            }

            if (comd.CommandText.Contains("@I_SPW_SUBID"))
            {
                IDataParameter p = comd.CreateParameter();
                p.ParameterName = "@I_SPW_SUBID";
                p.DbType = DbType.Int64;
                p.Value = long.Parse(subid);
                comd.Parameters.Add(p);
            }

            if (comd.CommandText.Contains("@S_SPW_ID"))
            {
                IDataParameter p = comd.CreateParameter();
                p.ParameterName = "@S_SPW_ID";
                p.DbType = DbType.String;
                p.Value = id;
                comd.Parameters.Add(p);
            }

            if (comd.CommandText.Contains("@S_SPW_SUBID"))
            {
                IDataParameter p = comd.CreateParameter();
                p.ParameterName = "@S_SPW_SUBID";
                p.DbType = DbType.String;
                p.Value = subid;
                comd.Parameters.Add(p);
            }
        }

        public void SetLastUpdateParam(IDbCommand comd, DateTime lastUpdateDate, string alternateDateFormat)
        {
            if (!comd.CommandText.Contains("@SPW_LASTUPDATE"))
                return;

            var p = comd.CreateParameter();

            // Checked first because @SPW_LASTUPDATE is a prefix of @SPW_LASTUPDATEUTC; the date is
            // converted to UTC or local time to match the token.
            if (comd.CommandText.Contains("@SPW_LASTUPDATEUTC"))
            {
                lastUpdateDate = lastUpdateDate.ToUniversalTime();
                p.ParameterName = "@SPW_LASTUPDATEUTC";
            }
            else
            {
                lastUpdateDate = lastUpdateDate.ToLocalTime();
                p.ParameterName = "@SPW_LASTUPDATE";
            }

            // A non-empty alternate format sends the date as a string formatted with the trimmed
            // pattern, otherwise as a DateTime.
            if (!string.IsNullOrEmpty(alternateDateFormat))
            {
                String dateString = lastUpdateDate.ToString(alternateDateFormat.Trim());
                p.DbType = DbType.String;
                p.Value = dateString;
                comd.Parameters.Add(p);
            }
            else
            {
                p.DbType = DbType.DateTime;
                p.Value = lastUpdateDate;
                comd.Parameters.Add(p);
            }
        }

        public void SetSecurityIdParam(IDbCommand comd, string groupId)
        {
            // The integer token takes precedence; a command with neither token throws with the
            // command text in the message.
            if (comd.CommandText.Contains("@I_SPW_GROUPID"))
            {
                IDataParameter p = comd.CreateParameter();
                p.ParameterName = "@I_SPW_GROUPID";
                p.DbType = DbType.Int64;
                p.Value = long.Parse(groupId);
                comd.Parameters.Add(p);
            }
            else if (comd.CommandText.Contains("@S_SPW_GROUPID"))
            {
                System.Data.IDataParameter p = comd.CreateParameter();
                p.ParameterName = "@S_SPW_GROUPID";
                p.DbType = DbType.String;
                p.Value = groupId;
                comd.Parameters.Add(p);
            }
            else
                throw new Exception("Security Parameter Not Found " + comd.CommandText);
        }
    }
}
