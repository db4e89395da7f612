using Microsoft.Data.SqlClient;
using DorbeRex.Search.Logging;

namespace DorbeRex.Search.DataAccess.DbImpl
{
    /// <summary>
    /// This class is to clean all database entries of identities(Users groups etc..) associated with the connection
    /// provided as parameter.
    /// </summary>
    public class SecurityMappingHelper
    {
        private static readonly ILogger Logger = LogManager.GetLogger(typeof(SecurityMappingHelper));

        /// <summary>
        /// Deletes link tables before SIDMapping, because SIDMapping rows are removed only once no
        /// SIDMappingLevels row still refers to them. The passed connection is closed at the end.
        /// </summary>
        public void CleanDBSecurityIdentities(SqlConnection sqlconn, int connectionId)
        {
            //delete all entries from "groupgroups" tables associated with the connection.
            string sql = "delete TOP(1000) from groupgroups where connection_id=@connectionId";

            SqlCommand deleteSql = new SqlCommand(sql, sqlconn);
            deleteSql.Parameters.AddWithValue("@connectionId", connectionId);
            int sqlDeleteAffectedRows = ExecuteDeleteQuery(deleteSql);

            Logger.Info("[Deleted groups from GroupGroups table]: {0}", sqlDeleteAffectedRows);

            //delete all entries from "usergroups" tables associated with the connection.
            sql = "delete TOP(1000) from usergroups where  connection_id=@connectionId";
            deleteSql = new SqlCommand(sql, sqlconn);
            deleteSql.Parameters.AddWithValue("@connectionId", connectionId);
            sqlDeleteAffectedRows = ExecuteDeleteQuery(deleteSql);

            Logger.Info("[Deleted users from usergroups table]: {0}", sqlDeleteAffectedRows);

            //Delete entries from "sidmappinglevels" tables associated with the connection.
            sql = "delete TOP(1000) from SIDMappingLevels where  connectionid=@connectionId";
            deleteSql = new SqlCommand(sql, sqlconn);
            deleteSql.Parameters.AddWithValue("@connectionId", connectionId);
            sqlDeleteAffectedRows = ExecuteDeleteQuery(deleteSql);

            Logger.Info("[Deleted AD Identities from SidMappingLevels table]: {0}", sqlDeleteAffectedRows);

            //Delete entries from "sidmapping" tables that are no longer referenced by "sidmappinglevels".
            sql = "delete TOP(1000) from SIDMapping where not exists( select 1 from SIDMappingLevels sml where sml.id = SIDMapping.id)";
            deleteSql = new SqlCommand(sql, sqlconn);
            sqlDeleteAffectedRows = ExecuteDeleteQuery(deleteSql);

            Logger.Info("[Deleted AD Identities from SidMapping table]: {0}", sqlDeleteAffectedRows);

            sqlconn.Close();

        }

        /// <summary>
        /// Reruns the same command until it affects fewer than 1000 rows; for example, 2500 rows
        /// run as 1000, 1000 and 500, returning 2500.
        /// </summary>
        private int ExecuteDeleteQuery(SqlCommand sql)
        {
            int iAffectedRows = 0;
            int deleteRows = 1000;
            // Batches of 1000 rows
            while (deleteRows == 1000)
            {
                deleteRows = sql.ExecuteNonQuery();
                iAffectedRows += deleteRows;
                // End while when there is less than 1000 rows affected, all is deleted.
                if (deleteRows < 1000)
                    break;
            }

            return iAffectedRows;
        }
    }

}
