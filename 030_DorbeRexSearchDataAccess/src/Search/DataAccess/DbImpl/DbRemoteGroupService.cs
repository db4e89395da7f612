using Microsoft.Data.SqlClient;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using DorbeRex.Search.Logging;
using DorbeRex.Search.DataAccess;
using DorbeRex.Search.DataAccess.DbImpl;

namespace Search.DataAccess.DbImpl
{
    /// <summary>
    /// Reads and rewrites group membership rows in the cache database. Reads run at once on their
    /// own connections; inserts and deletes are only queued on the bulk writer and reach the
    /// database when Flush is called.
    /// </summary>
    public class DbRemoteGroupService : IRemoteUserGroupService
    {
        private static ILogger _logger = LogManager.GetLogger(typeof(DbRemoteGroupService));
        protected readonly CacheDbBulkWriter _cacheDbBulkWriter;
        protected readonly string _connectionString;
        /// <summary>
        /// Upper bound on ids per DELETE statement, so each statement carries at most 1002
        /// parameters: group id, connection id and up to 1000 ids.
        /// </summary>
        protected const int _batchSize = 1000;
        private List<string> m_InsertUserStatements = new List<string>(CacheDbBulkWriter.MaxInsertValuesRowCount);
        private List<string> m_InsertGroupStatements = new List<string>(CacheDbBulkWriter.MaxInsertValuesRowCount);

        public DbRemoteGroupService(string connectionString)
        {
            _connectionString = connectionString;
            _cacheDbBulkWriter = new CacheDbBulkWriter(connectionString);
        }

        /// <summary>
        /// Throws when no mapping row matches. If several rows match, the values from the last row
        /// read are returned.
        /// </summary>
        public RemoteIdentity GetByName(string groupName, int connectionId)
        {
            const string methodName = nameof(GetByName);
            _logger.Debug($"[{methodName}] Entered method. Connection id: '{connectionId}'. Group name: '{groupName}'");
            const string Query = @"SELECT TargetDirectoryId, IsActive 
                FROM GroupMappings 
                WHERE AdAccount= @adAccount AND ConnectionId=@connectionId";
            using (SqlConnection conn = new SqlConnection(_connectionString))
            {
                conn.OpenWithRetry();
                var command = new SqlCommand(Query, conn);
                command.Parameters.Add(new SqlParameter("@adAccount", groupName));
                    command.Parameters.Add(new SqlParameter("@connectionId", connectionId));
                _logger.Trace($"[{methodName}] Executing SQL command: " + command.CommandText);
                SqlDataReader reader = command.ExecuteReader();
                // Callers must handle the exception; a missing group is never reported as a null
                // result.
                if (!reader.HasRows)
                {
                    var message = $"[{methodName}] SQL command execution completed. Found 0 groups with the name='{groupName}'.";
                    _logger.Debug(message);
                    throw new Exception(message);

                }
                var result = new RemoteIdentity();
                while (reader.Read())
                {
                    result.DisplayIdentifier = groupName;
                    result.InternalIdentifier = reader["TargetDirectoryId"].MyToString();
                    // Throws if IsActive is database NULL, because the cast to bool needs a real
                    // value.
                    result.Disabled = !(bool)reader["IsActive"];
                    result.Type = "group";
                }
                reader.Close();
                _logger.Debug($"[{methodName}] SQL command execution completed. Found group with the name='{groupName}'.");
                return result;
            }
        }
        
        /// <summary>
        /// Same contract as GetByName, looked up by directory id instead. Type is left unset on the
        /// result here.
        /// </summary>
        public RemoteIdentity Get(string groupId, int connectionId)
        {
            const string methodName = nameof(Get);
            _logger.Debug($"[{methodName}] Entered method. Group id: '{groupId}'");
            const string Query =@"SELECT AdAccount, IsActive 
                FROM GroupMappings 
                WHERE TargetDirectoryId= @groupId AND ConnectionId= @connectionId";
            using (SqlConnection conn = new SqlConnection(_connectionString))
            {
                conn.OpenWithRetry();
                var command = new SqlCommand(Query, conn);
                command.Parameters.Add(new SqlParameter("@groupId", groupId));
                command.Parameters.Add(new SqlParameter("@connectionId", connectionId));
                _logger.Trace($"[{methodName}] Executing SQL command: " + command.CommandText);
                SqlDataReader reader = command.ExecuteReader();
                if (!reader.HasRows)
                {
                    var message = $"[{methodName}] SQL command execution completed. Found 0 groups with the id='{groupId}'.";
                    _logger.Debug(message);
                    throw new Exception(message);
                }
                var result = new RemoteIdentity();
                while (reader.Read())
                {
                    result.DisplayIdentifier = reader["AdAccount"].MyToString();
                    result.InternalIdentifier = groupId;
                    result.Disabled = !(bool)reader["IsActive"];
                }
                reader.Close();
                _logger.Debug($"[{methodName}] SQL command execution completed. Found group with the id='{groupId}'.");
                return result;
            }
        }

        /// <summary>
        /// Returns direct users first, then direct subgroups, in one list. Nested subgroups are not
        /// expanded. Subgroup entries carry only an id, with no display name.
        /// </summary>
        public IEnumerable<RemoteIdentity> GetGroupMembers(RemoteIdentity group, int connectionId)
        {
            const string methodName = nameof(GetGroupMembers);
            _logger.Debug($"[{methodName}] Getting members for group '{group.DisplayIdentifier}'.");
            using (SqlConnection conn = new SqlConnection(_connectionString))
            {
                var result = new List<RemoteIdentity>();
                conn.OpenWithRetry();
                string queryStatement = @"SELECT user_id [UserId], user_acct [UserTitle] 
                    FROM externalusergroups
                    WHERE group_id = @groupId AND connection_id = @connectionId";
                var command = new SqlCommand(queryStatement, conn);
                command.Parameters.Add(new SqlParameter("@groupId", group.InternalIdentifier));
                command.Parameters.Add(new SqlParameter("@connectionId", connectionId));
                _logger.Trace($"[{methodName}] Executing SQL command: " + command.CommandText);

                SqlDataReader sdr = command.ExecuteReader();

                while (sdr.Read())
                {
                    var dbItem = new RemoteIdentity()
                    {
                        InternalIdentifier = sdr["UserId"].MyToString(),
                        DisplayIdentifier = sdr["UserTitle"].MyToString(),
                        Type = "user"
                    };

                    result.Add(dbItem);
                }

                sdr.Close();


                // Reuses the command and its parameters, so the reader from the first query must
                // be closed before this second execute.
                command.CommandText = @"SELECT subgroup_id [GroupId]
                    FROM externalgroupgroups
                    WHERE group_id = @groupId AND connection_id = @connectionId";

                _logger.Trace($"[{methodName}] Executing SQL command: " + command.CommandText);

                sdr = command.ExecuteReader();

                while (sdr.Read())
                {
                    var dbItem = new RemoteIdentity()
                    {
                        InternalIdentifier = sdr["GroupId"].MyToString(),
                        Type ="group"
                    };

                    result.Add(dbItem);
                }

                sdr.Close();


                _logger.Debug($"[{methodName}] SQL command execution completed. Found {result.Count} members for group '{group.DisplayIdentifier}'.");
                return result;
            }

        }


        /// <summary>
        /// Brings the stored users of a group in line with the given list by queuing inserts and
        /// deletes. An empty or null list returns early and deletes nothing, so it cannot clear a
        /// group.
        /// </summary>
        public void SetGroupUsers(string groupId, List<RemoteIdentity> users, int connectionId)
        {
            string methodName = "[SetGroupUsers]";
            if (users == null || users.Count == 0)
            {
                _logger.Debug("[SetGroupUsers] GroupId: '" + groupId
                    + "'. 0 users to be processed. Exiting method.");
                return;
            }
            _logger.Debug($"{methodName} started. GroupId = '{groupId}'. Users count = '{users.Count}'.");
            var existingUsers = new List<string>();
            using (var conn = new SqlConnection(_connectionString))
            {
                conn.OpenWithRetry();

                string queryStatement = @"SELECT user_id
                    FROM externalusergroups 
                    WHERE group_id = @groupId  AND connection_id = @connectionId";

                var command = new SqlCommand(queryStatement, conn);
                command.Parameters.Add(new SqlParameter("@groupId", groupId));
                command.Parameters.Add(new SqlParameter("@connectionId", connectionId));
                _logger.Trace("Executing SQL command: " + command.CommandText + ".");

                SqlDataReader sdr = command.ExecuteReader();

                while (sdr.Read())
                {
                    existingUsers.Add(sdr["user_id"].MyToString());
                }
                sdr.Close();
            }
            _logger.Trace($"SQL command execution completed. Found {existingUsers.Count} users.");

            foreach (var user in users)
            {
                _logger.Debug($"{methodName} Processing user: ID = '{user.InternalIdentifier}', Title = '{user.DisplayIdentifier}'.");
                // Disabled users are never inserted. They are still kept out of the delete list
                // below, so an existing row for a disabled user stays in place.
                if (!user.Disabled)
                {
                    // This check is case-sensitive, but the delete filter below ignores case. An
                    // id stored with different casing is therefore neither deleted nor inserted
                    // again.
                    if (!existingUsers.Contains(user.InternalIdentifier))
                    {
                        AppendInsertUserStatement(connectionId, groupId, user.InternalIdentifier, user.DisplayIdentifier.ToLower());
                    }
                }
            }

            // Whatever stays in the list is stored but no longer present in the input, and is
            // queued for deletion.
            existingUsers.RemoveAll(x => users.Exists(y => string.Compare(y.InternalIdentifier, x, true) == 0));

            if (existingUsers.Count > 0)
            {
                // The hash set drops duplicate ids before they are split into batches.
                DeleteOldUsers(groupId, existingUsers.ToHashSet(), connectionId);
            }
            _logger.Debug($"{methodName} {users.Count} users processed. Exiting method.");
        }


        /// <summary>
        /// Same reconciliation as SetGroupUsers, applied to subgroups. An empty list returns early
        /// and deletes nothing.
        /// </summary>
        public void SetGroupGroups(string groupId, List<RemoteIdentity> groups, int connectionId)
        {
            string methodName = "[SetGroupGroups]";
            if (groups == null || groups.Count == 0)
            {
                _logger.Debug(methodName + " started. GroupId = '" + groupId + "'. 0 subgroups to be processed. Exiting method.");
                return;
            }
            _logger.Debug($"{methodName} started. GroupId = '{groupId}'. Subgroups count = '{groups.Count}'");
            var existingGroups = new List<string>();
            using (var conn = new SqlConnection(_connectionString))
            {
                conn.OpenWithRetry();

                string queryStatement = @"SELECT subgroup_id
                    FROM externalgroupgroups 
                    WHERE group_id = @groupId  AND connection_id = @connectionId";

                var command = new SqlCommand(queryStatement, conn);
                command.Parameters.Add(new SqlParameter("@groupId", groupId));
                command.Parameters.Add(new SqlParameter("@connectionId", connectionId));
                _logger.Trace($"Executing SQL command: {command.CommandText}.");

                SqlDataReader sdr = command.ExecuteReader();

                while (sdr.Read())
                {
                    existingGroups.Add(sdr["subgroup_id"].MyToString());
                }

                sdr.Close();
            }
            _logger.Trace($"SQL command execution completed. Found {existingGroups.Count} existing subgroups.");

            foreach (var group in groups)
            {
                _logger.Debug(methodName + " Processing group: ID = '" + group.InternalIdentifier + "'.");
                if (!group.Disabled)
                {
                    if (!existingGroups.Contains(group.InternalIdentifier))
                    {
                        AppendInsertGroupStatement(connectionId, groupId, group.InternalIdentifier);
                    }
                }
            }

            existingGroups.RemoveAll(x => groups.Exists(y => string.Compare(y.InternalIdentifier, x, true) == 0));

            if (existingGroups.Count > 0)
            {
                DeleteOldGroups(groupId, existingGroups, connectionId);
            }

            _logger.Debug(methodName + " Exiting method.");
        }


        /// <summary>
        /// Splits the ids into batches so a large removal does not become one statement with too
        /// many parameters. For example, 2500 ids give three statements holding 1000, 1000 and 500
        /// ids.
        /// </summary>
        protected void DeleteOldUsers(string groupID, IEnumerable<string> userIds, int connectionId)
        {
            foreach (var batch in userIds.CreateBatches(_batchSize))
            {
                var parameters = new List<object> { groupID, connectionId };
                parameters.AddRange(batch);
                // The doubled braces leave {0} and {1} in the text for group id and connection id.
                // The IN list then uses {2} onward, in step with the parameters array.
                _cacheDbBulkWriter.AppendStatement($"DELETE FROM externalusergroups WHERE group_id={{0}} AND connection_id={{1}} AND user_id IN ( "+ CreateParametersPlaceholder(batch.Count) +");", parameters.ToArray());
            }
        }

        protected void DeleteOldGroups(string groupID, IEnumerable<string> subGroupIds, int connectionId)
        {
            foreach (var batch in subGroupIds.CreateBatches(_batchSize))
            {
                var parameters = new List<object> { groupID, connectionId };
                parameters.AddRange(batch);

                _cacheDbBulkWriter.AppendStatement(
                    $"DELETE FROM externalgroupgroups WHERE group_id={{0}} AND connection_id={{1}} AND subgroup_id IN ( " + CreateParametersPlaceholder(batch.Count) + ");",
                    parameters.ToArray());
            }
        }

        /// <summary>
        /// The account is lower-cased and single quotes are doubled before queuing, so the bulk
        /// writer is expected to receive text ready for a SQL literal.
        /// </summary>
        protected void AppendInsertUserStatement(int connectionId, string groupId, string userId, string userAccount)
        {
            _cacheDbBulkWriter.AppendStatement("INSERT INTO externalusergroups (connection_id,group_id,user_id,user_acct) VALUES ({0},{1},{2},{3});",
            new object[]
            {
                connectionId,
                groupId,
                userId,
                userAccount.ToLower().Replace("'", "''")
            });
        }

        protected void AppendInsertGroupStatement(int connectionId, string groupId, string subGroupId)
        {
            _cacheDbBulkWriter.AppendStatement("INSERT INTO externalgroupgroups (connection_id,group_id,subgroup_id) VALUES ({0},{1},{2});",
            new object[]
            {
                connectionId,
                groupId,
                subGroupId
            });
        }


        /// <summary>
        /// Sends every queued insert and delete. Until this is called, reads in this class do not
        /// see the queued changes.
        /// </summary>
        public void Flush()
        {
            _cacheDbBulkWriter.Flush();
        }

        /// <summary>
        /// Indexes start at 2 because {0} and {1} are taken by group id and connection id. For
        /// example, 3 gives "{2},{3},{4}".
        /// </summary>
        protected string CreateParametersPlaceholder(int numberOfParameters)
        {
           return string.Join(",", Enumerable.Range(2, numberOfParameters).Select(idx => $"{{{idx}}}"));
        }
    }
}
