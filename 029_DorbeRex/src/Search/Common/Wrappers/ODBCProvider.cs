/*
 * Implements the provider rules for ODBC, whose commands use positional ? markers instead of named
 * parameters. Each Set method finds its @-prefixed tokens in the command text, replaces them with
 * ?, and adds parameters to the command so their order matches the markers. The login goes into
 * the connection string as uid and pwd keys, left empty for a service account.
 */
namespace DorbeRex.Search.Common.Wrappers
{
    using System;
    using System.Collections.Generic;
    using System.Data;

    public class ODBCProvider : Interfaces.IDbProvider
    {
        public virtual void SetConnectionString(System.Data.Common.DbConnectionStringBuilder csb,
            ConnectionInformation connInfo)
        {
            // The configured connection string is loaded first, then uid and pwd are added on top
            // of it.
            csb.ConnectionString = connInfo.ConnectionString;
            csb.Add("uid",
                (connInfo.DBLogin.AuthenticationType == DataAccess.AuthenticationMode.ServiceAccount)
                    ? ""
                    : connInfo.DBLogin.UserAccount);
            csb.Add("pwd",
                (connInfo.DBLogin.AuthenticationType == DataAccess.AuthenticationMode.ServiceAccount)
                    ? ""
                    : connInfo.DBLogin.Password);
        }

        public void SetIdParams(IDbCommand comd, string id, string subid)
        {
            // Keyed by each token's character offset in the original text, so the parameters come
            // out in the order their markers appear. For example, in "a=@S_SPW_SUBID and
            // b=@I_SPW_ID" the subid token sits at 2 and the id token at 21, so the string subid
            // parameter is added before the integer id.
            SortedDictionary<int, IDataParameter> comdParameters = new SortedDictionary<int, IDataParameter>();
            // Offsets are taken from the text before any replacement, since each replacement
            // shortens the text and would shift later positions.
            string originalText = comd.CommandText;

            if (comd.CommandText.Contains("@I_SPW_ID"))
            {
                var indexes = Extensions.Extensions.AllIndexesOf(comd.CommandText, "@I_SPW_ID");
                // Replace rewrites every occurrence at once, matching the one parameter added per
                // offset below.
                comd.CommandText = comd.CommandText.Replace("@I_SPW_ID", "?");
                foreach (int index in indexes)
                {
                    IDataParameter p = comd.CreateParameter();
                    p.ParameterName = "I_SPW_ID_" + index;
                    p.DbType = DbType.Int64;
                    // Integer tokens need a numeric id; long.Parse throws FormatException
                    // otherwise.
                    p.Value = long.Parse(id);
                    comdParameters[index] = p;
                }
            }

            if (comd.CommandText.Contains("@I_SPW_SUBID"))
            {
                var indexes = Extensions.Extensions.AllIndexesOf(originalText, "@I_SPW_SUBID");
                comd.CommandText = comd.CommandText.Replace("@I_SPW_SUBID", "?");
                foreach (int index in indexes)
                {
                    IDataParameter p = comd.CreateParameter();
                    p.ParameterName = "I_SPW_SUBID_" + index;
                    p.DbType = DbType.Int64;
                    p.Value = long.Parse(subid);
                    comdParameters[index] = p;
                }
            }

            if (comd.CommandText.Contains("@S_SPW_ID"))
            {
                var indexes = Extensions.Extensions.AllIndexesOf(originalText, "@S_SPW_ID");
                comd.CommandText = comd.CommandText.Replace("@S_SPW_ID", "?");
                foreach (int index in indexes)
                {
                    IDataParameter p = comd.CreateParameter();
                    p.ParameterName = "S_SPW_ID_" + index;
                    p.DbType = DbType.String;
                    p.Value = id;
                    comdParameters[index] = p;
                }
            }

            if (comd.CommandText.Contains("@S_SPW_SUBID"))
            {
                var indexes = Extensions.Extensions.AllIndexesOf(originalText, "@S_SPW_SUBID");
                comd.CommandText = comd.CommandText.Replace("@S_SPW_SUBID", "?");
                foreach (int index in indexes)
                {
                    IDataParameter p = comd.CreateParameter();
                    p.ParameterName = "S_SPW_SUBID_" + index;
                    p.DbType = DbType.String;
                    p.Value = subid;
                    comdParameters[index] = p;
                }
            }

            // Added only now, after every token is collected, in ascending offset order.
            foreach (var i in comdParameters)
                comd.Parameters.Add(i.Value);
        }

        public void SetLastUpdateParam(IDbCommand comd, DateTime lastUpdateDate, string alternateDateFormat)
        {
            if (!comd.CommandText.Contains("@SPW_LASTUPDATE"))
                return;

            // UTC is tested first because @SPW_LASTUPDATE is also a prefix of @SPW_LASTUPDATEUTC;
            // in that branch only the UTC token is replaced.
            if (comd.CommandText.Contains("@SPW_LASTUPDATEUTC"))
            {
                lastUpdateDate = lastUpdateDate.ToUniversalTime();
                comd.CommandText = comd.CommandText.Replace("@SPW_LASTUPDATEUTC", "?");
            }
            else
            {
                lastUpdateDate = lastUpdateDate.ToLocalTime();
                comd.CommandText = comd.CommandText.Replace("@SPW_LASTUPDATE", "?");
            }

            // Counts every ? in the final text, so one date parameter is added per marker; for
            // example, a text with the token twice yields SPW_LASTUPDATE_0 and SPW_LASTUPDATE_1.
            var parametersCount = CommonMethods.CountSubstring(comd.CommandText, "?");

            if (!string.IsNullOrEmpty(alternateDateFormat))
            {
                // With an alternate format the date is sent as a string, formatted with the
                // trimmed pattern.
                var dateString = lastUpdateDate.ToString(alternateDateFormat.Trim());

                for (int i = 0; i <= parametersCount - 1; i++)
                {
                    IDataParameter p = comd.CreateParameter();
                    p.ParameterName = "SPW_LASTUPDATE_" + i;
                    p.DbType = DbType.String;
                    p.Value = dateString;
                    comd.Parameters.Add(p);
                }
            }
            else
            {
                for (int i = 0; i <= parametersCount - 1; i++)
                {
                    IDataParameter p = comd.CreateParameter();
                    p.ParameterName = "SPW_LASTUPDATE_" + i;
                    p.DbType = DbType.DateTime;
                    p.Value = lastUpdateDate;
                    comd.Parameters.Add(p);
                }
            }
        }

        public void SetSecurityIdParam(IDbCommand comd, string groupId)
        {
            if (comd.CommandText.Contains("@I_SPW_GROUPID"))
            {
                comd.CommandText = comd.CommandText.Replace("@I_SPW_GROUPID", "?");
                // For the integer token the count is of all ? markers after replacement.
                var parametersCount = CommonMethods.CountSubstring(comd.CommandText, "?");
                for (int i = 0; i <= parametersCount - 1; i++)
                {
                    IDataParameter p = comd.CreateParameter();
                    p.ParameterName = "I_SPW_GROUPID_" + i;
                    p.DbType = DbType.Int64;
                    p.Value = long.Parse(groupId);
                    comd.Parameters.Add(p);
                }
            }

            if (comd.CommandText.Contains("@S_SPW_GROUPID"))
            {
                // For the string token the count is of the token itself, taken before replacement;
                // both blocks may run for one command.
                var parametersCount = CommonMethods.CountSubstring(comd.CommandText, "@S_SPW_GROUPID");
                comd.CommandText = comd.CommandText.Replace("@S_SPW_GROUPID", "?");
                for (int i = 0; i <= parametersCount - 1; i++)
                {
                    IDataParameter p = comd.CreateParameter();
                    p.ParameterName = "S_SPW_GROUPID_" + i;
                    p.DbType = DbType.String;
                    p.Value = groupId;
                    comd.Parameters.Add(p);
                }
            }
        }
    }
}
