/*
 * Keeps the usergroups and groupgroups membership rows of one group on one connection in step with
 * a supplied set of members. The two Update...Members methods first read the current member ids
 * straight from the database and diff them against the supplied hashtable. They then hand INSERT
 * and DELETE statements to a shared CacheDbBulkWriter rather than running them, and Flush passes
 * on to that writer's Flush. UpdateUserAccount and GetGroupsForUser instead run their SQL
 * immediately on their own connection.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Microsoft.Data.SqlClient;
using DorbeRex.Search.Logging;
using System.Data;
using System.Linq;

namespace DorbeRex.Search.DataAccess.DbImpl
{
    /// <summary>
    /// Class to access SQL server database. 
    /// </summary>
    internal class DbUserGroupService : IUserGroupService
    {
        #region Private variables

        /// <summary>
        /// One writer, created in the constructor, receives every insert and delete statement this
        /// instance builds.
        /// </summary>
        protected readonly CacheDbBulkWriter _cacheDbBulkWriter;
        private static ILogger m_Logger = LogManager.GetLogger(typeof(DbUserGroupService));

        protected readonly string _connectionString;

        /// <summary>
        /// Batch size handed to CreateBatches when stale ids are turned into DELETE statements, so
        /// no single statement lists more ids than this.
        /// </summary>
        protected const int _batchSize = 1000;

        #endregion Private variables

        #region Constructors

        public DbUserGroupService(string connectionString)
        {
            _connectionString = connectionString;
            _cacheDbBulkWriter = new CacheDbBulkWriter(connectionString);
        }
        #endregion

        #region IUserGroupService Members

        /// <summary>
        /// Runs at once rather than through the bulk writer, and stamps lastupdate_d with the
        /// server's UTC time; the account parameter is typed NVarChar of length 200.
        /// </summary>
        public void UpdateUserAccount(int userId, string newUserAccount, int connectionId)
        {
            using (SqlConnection myConnection = new SqlConnection(_connectionString))
            {
                myConnection.OpenWithRetry();

                SqlCommand myCommand = new SqlCommand();
                myCommand.CommandText = "UPDATE UserGroups SET user_acct = @userAccount, lastupdate_d = GETUTCDATE() WHERE connection_id = @connectionId AND user_id = @userId";

                myCommand.Parameters.Add("@userAccount", SqlDbType.NVarChar, 200).Value = newUserAccount;
                myCommand.Parameters.Add("@connectionId", SqlDbType.Int).Value = connectionId;
                myCommand.Parameters.Add("@userId", SqlDbType.Int).Value = userId;
                myCommand.Connection = myConnection;
                DbHelper.ExecuteCommand(myCommand);
            }
        }

        /// <summary>
        /// Returns the number of inserts plus deletes it queued. Example: the database holds users
        /// 1, 2 and 3, and the hashtable has active valid users 2 and 4 and an inactive user 3.
        /// User 4 is inserted and 2 is kept, while 1 and 3 are left in the set and deleted, giving
        /// 3 changes.
        /// </summary>
        public int UpdateGroupUserMembers(int groupId, string grouplevels, Hashtable usrHT, int connectionId, ref bool changed)
        {
            string methodName = $"UpdateGroupUserMembers: ";
            m_Logger.Debug($"{methodName} started (groupId = {{0}}, grouplevels = {{1}}, usrHT.Count = {{2}}).", groupId, grouplevels.ToStringEx(), usrHT.Count);

            string sql = "SELECT user_id FROM usergroups where group_id = @groupId and connection_id = @connectionId";
            // Despite its name, this set starts as the ids already stored for the group and ends
            // holding only the ids to delete.
            HashSet<int> newUsers = new HashSet<int>();
            using (SqlConnection myConnection = new SqlConnection(_connectionString))
            {
                myConnection.OpenWithRetry();

                var myCommand = new SqlCommand(sql, myConnection);

                myCommand.Parameters.Add("@groupId", SqlDbType.Int).Value = groupId;
                myCommand.Parameters.Add("@connectionId", SqlDbType.Int).Value = connectionId;

                m_Logger.Trace("Executing SQL command: {0}.", myCommand.CommandText);
                SqlDataReader dr = myCommand.ExecuteReader();

                while (dr.Read())
                {
                    // The cast needs user_id to be a non-null int column.
                    newUsers.Add((int)dr["user_id"]);
                }

                dr.Close();
            }
            m_Logger.Trace("SQL command execution completed. Found {0} users.", newUsers.Count);

            int numOfChanges = 0;
foreach (DictionaryEntry entry in usrHT)
{
    var user = ((UserMappingItem)entry.Value);
    m_Logger.Trace("Processing user: ID = {0}, Title = {1}.", user.Id, user.Title);

    // Skipped users are neither inserted nor removed from the set, so an existing row for an
    // inactive or invalid user is deleted below.
    if (!user.IsActive || !user.IsValid)
    {
        continue;
    }

    if (!newUsers.Contains(user.Id))
    {
        // The account is lowercased before being written, matching the lowercase accounts this
        // class stores.
        AppendInsertUserStatement(connectionId, groupId, user.Id, user.AdAccount.ToLower(), grouplevels);
        numOfChanges++;
    }
    else
    {
        newUsers.Remove(user.Id);
    }
}
            if (newUsers.Count > 0) //from here this variable represents the old users
            {
                numOfChanges += newUsers.Count;
                DeleteOldUsers(groupId, newUsers, connectionId);
            }

            // Overwrites the caller's flag in both directions, so it is false whenever nothing was
            // queued.
            changed = numOfChanges > 0;
            m_Logger.Debug($"{methodName} finished (changes = {{0}}, changed = {{1}}).", numOfChanges, changed);
            return numOfChanges;
        }

        /// <summary>
        /// Same diff as UpdateGroupUserMembers, applied to groupgroups subgroup ids. Only groups
        /// whose Status is Valid count as members, so any other status causes an existing row to be
        /// deleted.
        /// </summary>
        public int UpdateGroupGroupMembers(int groupId, string grouplevels, Hashtable grpHT, int connectionId, ref bool changed)
        {
            string methodName = $"UpdateGroupGroupMembers: ";
            m_Logger.Debug($"{methodName} started (groupId = {{0}}, grouplevels = {{1}}, grpHT.Count = {{2}}).", groupId, grouplevels.ToStringEx(), grpHT.Count);

            string sql = "SELECT subgroup_id FROM groupgroups where group_id = @groupId and connection_id = @connectionId";
            HashSet<int> newGroups = new HashSet<int>();
            using (SqlConnection myConnection = new SqlConnection(_connectionString))
            {
                myConnection.OpenWithRetry();

                var myCommand = new SqlCommand(sql, myConnection);
                myCommand.Parameters.Add("@groupId", SqlDbType.Int).Value = groupId;
                myCommand.Parameters.Add("@connectionId", SqlDbType.Int).Value = connectionId;

                m_Logger.Trace("Executing SQL command: {0}.", myCommand.CommandText);
                SqlDataReader dr = myCommand.ExecuteReader();

                while (dr.Read())
                {
                    newGroups.Add((int)dr["subgroup_id"]);
                }

                dr.Close();
            }
            m_Logger.Trace("SQL command execution completed. Found {0} groups.", newGroups.Count);

            int numOfChanges = 0;
foreach (DictionaryEntry entry in grpHT)
{
    var group = ((GroupMappingItem)entry.Value);
    m_Logger.Trace("Processing group: ID = {0}, Title = {1}.", group.Id, group.Title);

    if (group.Status != GroupMappingStatus.Valid)
    {
        continue;
    }

    if (!newGroups.Contains(group.Id))
    {
        AppendInsertGroupStatement(connectionId, groupId, group.Id, grouplevels);
        numOfChanges++;
    }
    else
    {
        newGroups.Remove(group.Id);
    }
}

            if (newGroups.Count > 0) //from here this variable represents the old groups
            {
                numOfChanges += newGroups.Count;
                DeleteOldGroups(groupId, newGroups, connectionId);
            }

            changed = numOfChanges > 0;
            m_Logger.Debug($"{methodName} finished (changes = {{0}}, changed = {{1}}).", numOfChanges, changed);

            return numOfChanges;
        }

        #endregion

        #region Protected methods

        /// <summary>
        /// The parameter list is ordered group id, connection id, then the batch ids, matching {0},
        /// {1} and the {2} onward placeholders from CreateParametersPlaceholder.
        /// </summary>
        protected void DeleteOldUsers(int groupID, IEnumerable<int> userIds, int connectionId)
        {
            foreach (var batch in userIds.CreateBatches(_batchSize))
            {
                List<int> parameters = new (){ groupID, connectionId};
                parameters.AddRange(batch);
                _cacheDbBulkWriter.AppendStatement($"DELETE FROM usergroups WHERE group_id={{0}} AND connection_id={{1}} AND user_id IN ( {CreateParametersPlaceholder(batch.Count)});", parameters.Cast<object>().ToArray());
            }
        }

        /// <summary>
        /// Mirrors DeleteOldUsers for groupgroups, with the same parameter order.
        /// </summary>
        protected void DeleteOldGroups(int groupID,  IEnumerable<int> subGroupIds, int connectionId)
        {
            foreach (var batch in subGroupIds.CreateBatches(_batchSize))
            {
                List<int> parameters = new (){ groupID, connectionId};
                parameters.AddRange(batch);
                _cacheDbBulkWriter.AppendStatement($"DELETE FROM groupgroups WHERE group_id={{0}} AND connection_id={{1}} AND subgroup_id IN ( {CreateParametersPlaceholder(batch.Count)});", parameters.Cast<object>().ToArray());
            }
        }

        protected void AppendInsertUserStatement(int connectionId, int groupId, int userId, string userAccount, string groupLevels)
        {
            
                // Apostrophes are doubled and the account lowercased before it is handed to the
                // writer as parameter {3}.
                _cacheDbBulkWriter.AppendStatement($"INSERT INTO usergroups (connection_id,group_id,user_id,user_acct,grouplevels,lastupdate_d) VALUES ({{0}},{{1}},{{2}},{{3}},{{4}},getutcdate());",
                        connectionId, groupId, userId, userAccount.ToLower().Replace("'", "''"), groupLevels);
            
        }

        protected void AppendInsertGroupStatement(int connectionId, int groupId, int subGroupId, string groupLevels)
        {
            _cacheDbBulkWriter.AppendStatement($"INSERT INTO groupgroups (connection_id,group_id,subgroup_id,grouplevels,lastupdate_d) VALUES ({{0}},{{1}},{{2}},{{3}},getutcdate());",
                        connectionId, groupId, subGroupId, groupLevels);
        }

        /// <summary>
        /// Both lists are turned into parameter placeholders. Rows whose MaxSecurityLevel is empty
        /// are left out, and so are NULL ones, because NULL &lt;&gt; '' is not true in SQL.
        /// GroupLevels is trimmed of surrounding whitespace.
        /// </summary>
        public IEnumerable<UserGroupItem> GetGroupsForUser(IEnumerable<string> userAccounts, IEnumerable<int> connectionIds)
        {
            var result = new List<UserGroupItem>();
            
            var (placeholderUserAccounts, parametersUserAccounts) = userAccounts.ToSqlParameters();
            var (placeholderConnectionIds, parametersConnectionIds) = connectionIds.ToSqlParameters();

            string sql = $@"SELECT connection_id, group_id,grouplevels FROM usergroups WITH (NOLOCK) where connection_id in ({string.Join(",", placeholderConnectionIds)}) and user_acct IN ({string.Join(",", placeholderUserAccounts)}) AND MaxSecurityLevel <> ''";
            using (SqlConnection myConnection = new SqlConnection(_connectionString))
            {
                myConnection.OpenWithRetry();

                var command = new SqlCommand(sql, myConnection);
                command.Parameters.AddRange(parametersUserAccounts.ToArray());
                command.Parameters.AddRange(parametersConnectionIds.ToArray());

                m_Logger.Trace("Executing SQL command: {0}.", command.CommandText);
                SqlDataReader dr = command.ExecuteReader();
                while (dr.Read())
                {
                    result.Add(new UserGroupItem()
                    {
                        ConnectionId = (int)dr["connection_id"],
                        GroupId = (int)dr["group_id"],
                        GroupLevels = DbHelper.MyToString(dr["grouplevels"]).Trim(),
                    });
                }

                dr.Close();
            }
            return result;
        }

        public void Flush()
        {
            // Statements handed over by the Update...Members methods are passed on through this
            // call to the writer's Flush.
            _cacheDbBulkWriter.Flush();
        }

        protected string CreateParametersPlaceholder(int numberOfParameters)
        {
            // Numbering starts at 2 because {0} and {1} are taken by group and connection id: for
            // 3 ids this yields "{2},{3},{4}", and for 0 it yields an empty string.
            return string.Join(",", Enumerable.Range(2, numberOfParameters).Select(idx => $"{{{idx}}}"));
        }
        #endregion
    }
}
