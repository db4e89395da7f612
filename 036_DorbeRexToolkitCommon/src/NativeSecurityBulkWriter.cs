namespace DorbeRex.Toolkit.Common
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using Microsoft.Data.SqlClient;
    using DorbeRex.Search.DataAccess;
    using DorbeRex.Search.DataAccess.DbImpl;
    using Log = DorbeRex.Search.Logging;

    public class NativeSecurityBulkWriter
    {
        private static readonly Log.ILogger m_Logger = Log.LogManager.GetLogger(typeof (NativeSecurityBulkWriter));

        private readonly int m_ConnectionId;
        private readonly SqlConnection m_CacheDbSqlConnection;
        private readonly CacheDbBulkWriter m_CacheDbBulkWriter;

        //we store user and group ids for groups that were already processed
        //this will prevent us from inifinitely trying to process circular connections between groups
        //(if group A is a member of group B and vice versa)
        private Dictionary<string, bool> visitedGroups = new Dictionary<string, bool>();

        public NativeSecurityBulkWriter(int connectionId, IDalServiceFactory dalServiceFactory)
        {
            m_ConnectionId = connectionId;

            var cacheDbSvc = dalServiceFactory.GetDatabaseConnectionService();
            var connString = cacheDbSvc.GetDefaultConnectionString();

            m_CacheDbSqlConnection = new SqlConnection(connString);
            m_CacheDbSqlConnection.OpenWithRetry();
            m_CacheDbBulkWriter = new CacheDbBulkWriter(connString);
        }

        public void WriteLevelsForGroup(string groupId, string groupLevels)
        {
            if (visitedGroups.ContainsKey(groupId))
            {
                m_Logger.Warn("[WriteLevelsForGroup] Detected circular connection between groups. Group with id {0} was already processed. Moving on.", groupId);
                return;
            }

            m_Logger.Debug("[WriteLevelsForGroup] Marking group with id {0} as processed.", groupId);
            visitedGroups[groupId] = true;

            WriteLevelsForGroupUsers(groupId, groupLevels);
            WriteLevelsForGroupGroups(groupId, groupLevels);
        }

        private void WriteLevelsForGroupUsers(string groupID, string grouplevels)
        {
            m_Logger.Debug("[WriteLevelsForGroupUsers] Method started (group ID: '{0}', group levels: '{1}').", groupID, grouplevels);

            var users = GetGroupUserLevels(groupID);
            m_Logger.Debug("[WriteLevelsForGroupUsers] Updating usergroups for {0} groups.", users.Count);
            foreach (var userId in users)
            {
                m_Logger.Trace("[WriteLevelsForGroupUsers] Processing user with ID '{0}'.", userId.Key);
                if (userId.Value != grouplevels)
                {
                    m_CacheDbBulkWriter.AppendStatement(
                                                        "UPDATE usergroups SET grouplevels={0},lastupdate_d=getutcdate() WHERE group_id={1} AND connection_id={2} AND user_id={3};",
                        grouplevels, groupID, m_ConnectionId, userId.Key); 
                }
            }

        }

        private void WriteLevelsForGroupGroups(string groupID, string grouplevels)
        {
            m_Logger.Debug("[WriteLevelsForGroupGroups] Method started (group ID: '{0}', group levels: '{1}').", groupID, grouplevels);

            var groups = GetGroupGroupLevels(groupID);
            m_Logger.Debug("[WriteLevelsForGroupGroups] Updating groupgroups for {0} groups.", groups.Count);
            foreach (var group in groups)
            {
                m_Logger.Trace("[WriteLevelsForGroupGroups] Processing group with ID '{0}'.", group.Key);
                if (group.Value != grouplevels)
                {
                    m_CacheDbBulkWriter.AppendStatement("UPDATE groupgroups SET grouplevels={0},lastupdate_d=getutcdate() WHERE group_id={1} AND connection_id={2} AND subgroup_id={3};",
                        grouplevels, groupID, m_ConnectionId, group.Key);
                }

                //recursively process this new group
                WriteLevelsForGroup(group.Key, grouplevels);
            }
        }

        private Dictionary<string, string> GetGroupUserLevels(string groupID)
        {
            var sql = "SELECT * FROM usergroups where group_id = @GROUPID and connection_id=" + m_ConnectionId.ToString();
            if (m_CacheDbSqlConnection.State != ConnectionState.Open)
                m_CacheDbSqlConnection.OpenWithRetry();

            var command = new SqlCommand(sql, this.m_CacheDbSqlConnection);
            command.Parameters.AddWithValue("@GROUPID", groupID);

            var result = new Dictionary<string, string>();

            m_Logger.Trace("[GetGroupUserLevels] Executing SQL command: {0}.", command.CommandText);
            using (var reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    result[reader["user_id"].ToString()] = CommonFunctions.MyToString(reader["grouplevels"]);
                }
            }

            m_Logger.Trace("[GetGroupUserLevels] SQL command execution completed. Found {0} users.", result.Count);

            return result;
        }

        private Dictionary<string, string> GetGroupGroupLevels(string groupID)
        {
            var sql = "SELECT   subgroup_id,grouplevels  FROM groupgroups where group_id = @GROUPID and connection_id=" +
                      m_ConnectionId.ToString();

            if (m_CacheDbSqlConnection.State != ConnectionState.Open)
                m_CacheDbSqlConnection.OpenWithRetry();

            var command = new SqlCommand(sql, m_CacheDbSqlConnection);
            command.Parameters.AddWithValue("@GROUPID", groupID);

            var result = new Dictionary<string, string>();

            m_Logger.Trace("[GetGroupGroupLevels] Executing SQL command: {0}.", command.CommandText);
            using (var reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    result[reader["subgroup_id"].ToString().Trim()] = CommonFunctions.MyToString(reader["grouplevels"]);
                }
            }

            m_Logger.Trace("[GetGroupGroupLevels] SQL command execution completed. Found {0} groups.", result.Count);

            return result;
        }

        public void Flush()
        {
            m_CacheDbBulkWriter.Flush();
            //clear visited groups before next go around
            visitedGroups.Clear();
            //close connection for memory reasons
            try
            {
                if (m_CacheDbSqlConnection.State != ConnectionState.Closed)
                {
                    m_CacheDbSqlConnection.Close();
                }
            }
            catch (Exception e)
            {
               m_Logger.Warn("[NativeSecurityBulkWriter] failed to close the connection to database", e); 
            }
        }
    }
}
