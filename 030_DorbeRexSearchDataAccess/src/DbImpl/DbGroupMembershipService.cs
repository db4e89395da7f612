/*
 * Reads and writes GroupUser and GroupGroup membership rows in SQL Server, mostly through stored
 * procedures and partly through two inline paged queries. Each result row becomes an IGroupMember,
 * and each outgoing batch becomes a four-column table-valued parameter. The public reads by
 * connection, group id, SourceId or AdAccount page through their procedure 25,000 rows at a time,
 * using a new connection per page, until a short page comes back. Writes enter through MergeUsers
 * or MergeGroups: with the initial-sync flag they bulk insert in batches, and otherwise they send
 * one merge call per ParentId. Purges repeat a limited delete until it reports no rows. The
 * procedure-based methods log every database error and rethrow it.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;
using Microsoft.Data.SqlClient;
using DorbeRex.Search.Logging;
using DorbeRex.Search.Service.Interfaces;

namespace DorbeRex.Search.DataAccess.DbImpl
{
    /// <summary>
    /// Keeps no state between calls apart from the connection string and the static logger. Each
    /// method creates and disposes its own SqlConnection, so calls on one instance share no
    /// connection or transaction.
    /// </summary>
    public class DbGroupMembershipService : IGroupMembershipService
    {
        /// <summary>
        /// Only InsertGroups reads this: it sends a batch each time its pending list reaches this
        /// count. The merge paths batch by ParentId instead and never consult it.
        /// </summary>
        private const int _mergeChunkSize = 5000;
        private const int _purgeChunkSize = 25000;
        /// <summary>
        /// The rowLimit the public Get* wrappers pass to their page readers. Only a page of exactly
        /// this size keeps a wrapper's loop going.
        /// </summary>
        private const int _sqlRetrievalSize = 25000;

        /// <summary>
        /// Set once in the constructor and used to create a fresh connection in every method, and
        /// on every page of the Get* wrappers.
        /// </summary>
        private readonly string _connectionString;

        /// <summary>
        /// Static, so every instance of this class writes to the same logger.
        /// </summary>
        private static readonly ILogger _logger = LogManager.GetLogger(typeof(DbGroupMembershipService));

        public DbGroupMembershipService(string connectionString)
        {
            // Stored as given, without any check here. A malformed or null string first causes
            // trouble when a method creates or opens a connection.
            _connectionString = connectionString;
        }

        public ICollection<IGroupMember> GetUsersByConnectionId(int connectionId)
        {
            // Collects every page. The loop ends on the first page shorter than _sqlRetrievalSize.
            // Example: 60,000 rows arrive as 25,000, 25,000 and 10,000, read with skip 0, 25,000
            // and 50,000. With exactly 50,000 rows, a third call returns 0 rows and ends it.
            var entryItems = new List<IGroupMember>();
            ICollection<IGroupMember> items;
            var skip = 0;

            do
            {
                // fetch 25,000 records at a time
                items = GetUsersByConnectionId(connectionId, skip, _sqlRetrievalSize);
                entryItems.AddRange(items);
                // skip advances by the rows actually received. That equals the page size whenever
                // the loop continues, so no row range is skipped or read twice.
                skip = skip + items.Count;
            } while (items.Count > 0 && items.Count == _sqlRetrievalSize);

            return entryItems;
        }
        
        /// <summary>
        /// Reads one page from RetrieveGroupUsers on its own connection. The public wrapper always
        /// passes _sqlRetrievalSize, so the 4,000 default applies only to a call that omits
        /// rowLimit.
        /// </summary>
        private ICollection<IGroupMember> GetUsersByConnectionId(int connectionId, int skip = 0, int rowLimit = 4000)
        {
            _logger.Debug($"GetUsersByConnectionId Starting");
            // Started before the connection opens and read in the finally block, so the elapsed
            // time is logged whether the query succeeds or throws.
            var sw = Stopwatch.StartNew();
            var entryItems = new List<IGroupMember>();

            using (var conn = new SqlConnection(_connectionString))
            {
                try
                {
                    // Opened before the command is built; any exception that escapes here goes
                    // through the same log-and-rethrow path as a query failure.
                    conn.OpenWithRetry();

                    using (var cmd = new SqlCommand("RetrieveGroupUsers", conn))
                    {
                        cmd.CommandType = CommandType.StoredProcedure;
                        // AddWithValue infers each parameter's SQL type from its .NET value, so
                        // these three are sent as int.
                        cmd.Parameters.AddWithValue("@connectionId", connectionId);
                        cmd.Parameters.AddWithValue("@skip", skip);
                        cmd.Parameters.AddWithValue("@rowLimit", rowLimit);
                        using (var myReader = cmd.ExecuteReader())
                        {
                            while (myReader.Read())
                            {
                                // Every row goes through CreateGroupUser. A NULL in one of its int
                                // columns makes the cast throw and abandons the whole page.
                                entryItems.Add(CreateGroupUser(myReader));
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Logged under the method name and rethrown with a bare throw, so callers
                    // receive the original exception and stack trace.
                    _logger.Error(nameof(GetUsersByConnectionId), ex);
                    throw;
                }
                finally
                {
                    _logger.Debug($"{nameof(GetUsersByConnectionId)} Completed. Elapsed: {sw.ElapsedMilliseconds}ms");
                }
            }
            // Reached only when nothing threw. An empty list means this page had no rows, which
            // also ends the wrapper's loop.
            return entryItems;
        }

        public ICollection<IGroupMember> GetUsersByGroupId(int connectionId, int groupId)
        {
            // Same paging as GetUsersByConnectionId, narrowed by groupId. Each page is a separate
            // query on a separate connection, so the combined list is not read as one snapshot.
            var entryItems = new List<IGroupMember>();
            ICollection<IGroupMember> items;
            var skip = 0;

            do
            {
                // fetch 25,000 records at a time
                items = GetUsersByGroupId(connectionId, groupId, skip, _sqlRetrievalSize);
                entryItems.AddRange(items);
                skip = skip + items.Count;
            } while (items.Count > 0 && items.Count == _sqlRetrievalSize);

            return entryItems;
        }

        private ICollection<IGroupMember> GetUsersByGroupId(int connectionId, int groupId, int skip = 0, int rowLimit = 4000)
        {
            _logger.Debug($"GetUsersByGroupId Starting");
            var sw = Stopwatch.StartNew();
            var entryItems = new List<IGroupMember>();

            using (var conn = new SqlConnection(_connectionString))
            {
                try
                {
                    conn.OpenWithRetry();

                    using (var cmd = new SqlCommand("RetrieveGroupUsersById", conn))
                    {
                        cmd.CommandType = CommandType.StoredProcedure;
                        cmd.Parameters.AddWithValue("@connectionId", connectionId);
                        cmd.Parameters.AddWithValue("@groupId", groupId);
                        cmd.Parameters.AddWithValue("@skip", skip);
                        cmd.Parameters.AddWithValue("@rowLimit", rowLimit);
                        using (var myReader = cmd.ExecuteReader())
                        {
                            while (myReader.Read())
                            {
                                entryItems.Add(CreateGroupUser(myReader));
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Same log-and-rethrow as the other readers. The finally block still logs the
                    // elapsed time.
                    _logger.Error(nameof(GetUsersByGroupId), ex);
                    throw;
                }
                finally
                {
                    _logger.Debug($"{nameof(GetUsersByGroupId)} Completed. Elapsed: {sw.ElapsedMilliseconds}ms");
                }
            }
            return entryItems;
        }

        public ICollection<IGroupMember> GetUsersBySourceId(int connectionId, string groupSourceId)
        {
            // Same accumulate-until-short-page loop, keyed by groupSourceId. The string is passed
            // unchanged to every page call.
            var entryItems = new List<IGroupMember>();
            ICollection<IGroupMember> items;
            var skip = 0;

            do
            {
                // fetch 25,000 records at a time
                items = GetUsersBySourceId(connectionId, groupSourceId, skip, _sqlRetrievalSize);
                entryItems.AddRange(items);
                skip = skip + items.Count;
            } while (items.Count > 0 && items.Count == _sqlRetrievalSize);

            return entryItems;
        }

        private ICollection<IGroupMember> GetUsersBySourceId(int connectionId, string groupSourceId, int skip = 0, int rowLimit = 4000)
        {
            _logger.Debug($"GetUsersBySourceId Starting");
            var sw = Stopwatch.StartNew();
            var entryItems = new List<IGroupMember>();

            using (var conn = new SqlConnection(_connectionString))
            {
                try
                {
                    conn.OpenWithRetry();

                    using (var cmd = new SqlCommand("RetrieveGroupUsersBySourceId", conn))
                    {
                        cmd.CommandType = CommandType.StoredProcedure;
                        cmd.Parameters.AddWithValue("@connectionId", connectionId);
                        cmd.Parameters.AddWithValue("@groupSourceId", groupSourceId);
                        cmd.Parameters.AddWithValue("@skip", skip);
                        cmd.Parameters.AddWithValue("@rowLimit", rowLimit);
                        using (var myReader = cmd.ExecuteReader())
                        {
                            while (myReader.Read())
                            {
                                // Rows come back through CreateGroupUser, so NULL string columns
                                // arrive as empty strings rather than null.
                                entryItems.Add(CreateGroupUser(myReader));
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    _logger.Error(nameof(GetUsersBySourceId), ex);
                    throw;
                }
                finally
                {
                    _logger.Debug($"{nameof(GetUsersBySourceId)} Completed. Elapsed: {sw.ElapsedMilliseconds}ms");
                }
            }
            return entryItems;
        }

        public ICollection<IGroupMember> GetUsersByAdAccount(int connectionId, string groupAdAccount)
        {
            // Same paging loop, keyed by groupAdAccount. A procedure that keeps returning full
            // pages keeps this loop running; only a short page ends it.
            var entryItems = new List<IGroupMember>();
            ICollection<IGroupMember> items;
            var skip = 0;

            do
            {
                // fetch 25,000 records at a time
                items = GetUsersByAdAccount(connectionId, groupAdAccount, skip, _sqlRetrievalSize);
                entryItems.AddRange(items);
                skip = skip + items.Count;
            } while (items.Count > 0 && items.Count == _sqlRetrievalSize);

            return entryItems;
        }

        private ICollection<IGroupMember> GetUsersByAdAccount(int connectionId, string groupAdAccount, int skip = 0, int rowLimit = 4000)
        {
            _logger.Debug($"GetUsersByAdAccount Starting");
            var sw = Stopwatch.StartNew();
            var entryItems = new List<IGroupMember>();

            using (var conn = new SqlConnection(_connectionString))
            {
                try
                {
                    conn.OpenWithRetry();

                    using (var cmd = new SqlCommand("RetrieveGroupUsersByAdAccount", conn))
                    {
                        cmd.CommandType = CommandType.StoredProcedure;
                        cmd.Parameters.AddWithValue("@connectionId", connectionId);
                        cmd.Parameters.AddWithValue("@groupAdAccount", groupAdAccount);
                        cmd.Parameters.AddWithValue("@skip", skip);
                        cmd.Parameters.AddWithValue("@rowLimit", rowLimit);
                        using (var myReader = cmd.ExecuteReader())
                        {
                            while (myReader.Read())
                            {
                                entryItems.Add(CreateGroupUser(myReader));
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Logged and rethrown; the wrapper's loop stops with the exception and returns
                    // no partial list.
                    _logger.Error(nameof(GetUsersByAdAccount), ex);
                    throw;
                }
                finally
                {
                    _logger.Debug($"{nameof(GetUsersByAdAccount)} Completed. Elapsed: {sw.ElapsedMilliseconds}ms");
                }
            }
            return entryItems;
        }

        public void MergeUsers(IEnumerable<IGroupMember> groupUsers, bool initialSecuritySync = false)
        {
            // Chooses the write path. With the flag set, rows are bulk inserted through
            // InsertUsers and its returned dictionary is discarded. Otherwise they are merged per
            // ParentId.
            if (initialSecuritySync)
            {
                InsertUsers(groupUsers);
            }
            else
            {
                // Binds to the private one-argument overload, not back to this method, because C#
                // prefers the candidate that needs no default argument filled in.
                MergeUsers(groupUsers);
            }
        }
        
        /// <summary>
        /// Sends one MergeGroupUsers call per ParentId. Each call carries only that parent's rows,
        /// so its table never mixes parents. Deleted rows are sent with their flag, so a parent
        /// whose rows are all deleted still names its parent and loses those members.
        /// </summary>
        private void MergeUsers(IEnumerable<IGroupMember> groupUsers)
        {
            // Count() here, the GroupBy below and the final log can each enumerate groupUsers,
            // unless it is a collection that reports its own count. A lazy sequence must yield the
            // same rows every time.
            _logger.Debug($"[{nameof(MergeUsers)}]Started. Items:{groupUsers.Count()}");
            var swTotal = Stopwatch.StartNew();

            using (var conn = new SqlConnection(_connectionString))
            {
                try
                {
                    // One connection and one command serve every ParentId. No transaction wraps
                    // the loop, so when a later parent's call throws, earlier parents have already
                    // been merged.
                    conn.OpenWithRetry();
                    using (var cmd = new SqlCommand("MergeGroupUsers", conn))
                    {
                        cmd.CommandType = CommandType.StoredProcedure;
                        // Grouping is by ParentId alone, so rows sharing a parent but differing in
                        // ConnectionId go in the same call. Example: rows with ParentId 5, 5, 8
                        // produce two calls, one with two rows and one with one row.
                        var updateGroups = groupUsers.GroupBy(t => t.ParentId);

                        foreach (var updateGroup in updateGroups)
                        {
                            // Rows repeating the same connection, parent and member are collapsed
                            // to the first one, so each key appears once per call.
                            var groupValues = updateGroup
                                .DistinctBy(g => new { g.ConnectionId, g.ParentId, g.Id })
                                .ToList();
                            var sw = Stopwatch.StartNew();
                            // The table parameter is added for this parent only and removed after
                            // execution. Without the RemoveAt, the next AddWithValue would leave a
                            // second @groupUserItems on the reused command.
                            cmd.Parameters.AddWithValue("@groupUserItems", CreateGroupMemberTable(groupValues));

                            cmd.ExecuteNonQuery();
                            cmd.Parameters.RemoveAt("@groupUserItems");
                            _logger.Debug($"[{nameof(MergeUsers)}]Batch of {groupValues.Count} Completed. Elapsed:{sw.Elapsed}");
                            groupValues = new List<IGroupMember>();
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Logged and rethrown; the completion log below is then never written.
                    _logger.Error($"[{nameof(MergeUsers)}]", ex);
                    throw;
                }
            }
            
            // Reports the input count, which can exceed the number of rows sent once duplicates
            // have been collapsed.
            _logger.Info($"[{nameof(MergeUsers)}]Completed. Items:{groupUsers.Count()} Elapsed:{swTotal.Elapsed}");
        }

        private Dictionary<string, int> InsertUsers(IEnumerable<IGroupMember> groupUsers)
        {
            // remove duplicates based by connectionId, parentId and memberId
            groupUsers = groupUsers
                .DistinctBy(g => new { g.ConnectionId, g.ParentId, g.Id });

            // Produces the table size for each InsertGroupUsers call.
            var chunkSize = 20000; // number of records to insert in one iteration

            // groupUsers is now a lazy DistinctBy query. This Count(), the chunking and the final
            // Count() each rerun the de-duplication over the source.
            _logger.Debug($"[{nameof(InsertUsers)}]Started. Items:{groupUsers.Count()}");
            var swTotal = Stopwatch.StartNew();

            var uniqueGroupValues = new Dictionary<string, int>();

            using (var conn = new SqlConnection(_connectionString))
            {
                try
                {
                    conn.OpenWithRetry();

                    // Chunks are cut from the already de-duplicated sequence, so a duplicate is
                    // dropped even when its copies would have landed in different chunks.
                    var chunkedGroupGroup = groupUsers.ToChunks(chunkSize);
                    foreach (var chunk in chunkedGroupGroup)
                    {
                        var sw = Stopwatch.StartNew();
                        // A new command for each chunk starts with an empty parameter collection,
                        // so nothing has to be removed between chunks, unlike the merge paths. All
                        // chunks share one open connection.
                        using (var cmd = new SqlCommand("InsertGroupUsers", conn))
                        {
                            cmd.CommandType = CommandType.StoredProcedure;
                            // ToList materialises the chunk because CreateGroupMemberTable takes a
                            // List.
                            cmd.Parameters.AddWithValue("@groupUserItems", CreateGroupMemberTable(chunk.ToList()));
                            cmd.ExecuteNonQuery();
                        }
                        _logger.Info($"[{nameof(InsertUsers)}] Chunk Completed. Chunk size:{chunkSize} Elapsed:{sw.Elapsed}");
                    }
                }
                catch (Exception ex)
                {
                    _logger.Error($"[{nameof(InsertUsers)}]", ex);
                    throw;
                }
            }

            _logger.Info($"[{nameof(InsertUsers)}]Completed. Items:{groupUsers.Count()} Elapsed:{swTotal.Elapsed}");
            return uniqueGroupValues;
        }
        
        /// <summary>
        /// Deletes this connection's GroupUser rows by calling PurgeGroupUsers repeatedly with
        /// identical parameters, summing each call's affected-row count.
        /// </summary>
        public int PurgeUsers(int connectionId)
        {
            _logger.Debug($"PurgeUsers Starting");
            var sw = Stopwatch.StartNew();
            // Running total across calls, returned as the method's result.
            var totalRecordsDeleted = 0;

            using (var conn = new SqlConnection(_connectionString))
            {
                try
                {
                    conn.OpenWithRetry();

                    using (var cmd = new SqlCommand("PurgeGroupUsers", conn))
                    {
                        cmd.CommandType = CommandType.StoredProcedure;
                        cmd.Parameters.AddWithValue("@connectionId", connectionId);
                        cmd.Parameters.AddWithValue("@rowLimit", _purgeChunkSize);

                        int deletedRecords;
                        do
                        {
                            // ExecuteNonQuery returns the affected-row count. A count of zero or
                            // less ends the loop and is still added to the total. Trace: counts of
                            // 25,000, 25,000, 10,000 and 0 take four calls and return 60,000.
                            deletedRecords = cmd.ExecuteNonQuery();
                            totalRecordsDeleted += deletedRecords;
                        } while (deletedRecords > 0);
                    }

                    // Returning inside try still runs the finally block, so the completion log is
                    // written before the value reaches the caller.
                    return totalRecordsDeleted;
                }
                catch (Exception ex)
                {
                    _logger.Error(nameof(PurgeUsers), ex);
                    throw;
                }
                finally
                {
                    _logger.Debug($"{nameof(PurgeUsers)} Completed. Elapsed: {sw.ElapsedMilliseconds}ms");
                }
            }
        }

        /// <summary>
        /// Maps one reader row to a GroupUser. ConnectionId, ParentId and Id are cast directly, so
        /// a NULL in any of them throws InvalidCastException. String columns that are NULL, or not
        /// strings, become empty strings. IsDeleted is not set here.
        /// </summary>
        private static IGroupMember CreateGroupUser(IDataRecord record)
        {
            // If ModifiedAt is not a DateTime, for example NULL, the current UTC time is used
            // instead. SpecifyKind then labels the value as UTC without shifting its clock time.
            return new GroupUser
            {
                ConnectionId = (int)record["ConnectionId"],
                ParentId = (int)record["ParentId"],
                Id = (int)record["Id"],
                SourceId = record["SourceId"] as string ??  string.Empty,
                AdAccount = record["AdAccount"] as string ?? string.Empty,
                AdSid = record["AdSid"] as string ?? string.Empty,
                GroupSourceId = record["GroupSourceId"] as string ?? string.Empty,
                GroupAdSid = record["GroupAdSid"] as string ?? string.Empty,
                GroupAdAccount = record["GroupAdAccount"] as string ?? string.Empty,
                ModifiedAt = DateTime.SpecifyKind(record["ModifiedAt"] is DateTime modifiedAt ? modifiedAt : DateTime.UtcNow, DateTimeKind.Utc),
            };
        }


        #region Groups

        /// <summary>
        /// Same paging as the user readers, run against RetrieveGroupGroups. Rows are built by
        /// CreateGroupGroup but returned as IGroupMember.
        /// </summary>
        public ICollection<IGroupMember> GetGroupsByConnectionId(int connectionId)
        {
            var entryItems = new List<IGroupMember>();
            ICollection<IGroupMember> items;
            var skip = 0;

            do
            {
                // fetch 25,000 records at a time
                items = GetGroupsByConnectionId(connectionId, skip, _sqlRetrievalSize);
                entryItems.AddRange(items);
                skip = skip + items.Count;
            } while (items.Count > 0 && items.Count == _sqlRetrievalSize);

            return entryItems;
        }

        /// <summary>
        /// One page of group-group rows on its own connection. The wrapper passes 25,000 as
        /// rowLimit.
        /// </summary>
        private ICollection<IGroupMember> GetGroupsByConnectionId(int connectionId, int skip = 0, int rowLimit = 4000)
        {
            _logger.Debug($"GetGroupsByConnectionId Starting");
            var sw = Stopwatch.StartNew();
            var entryItems = new List<IGroupMember>();

            using (var conn = new SqlConnection(_connectionString))
            {
                try
                {
                    conn.OpenWithRetry();

                    using (var cmd = new SqlCommand("RetrieveGroupGroups", conn))
                    {
                        cmd.CommandType = CommandType.StoredProcedure;
                        cmd.Parameters.AddWithValue("@connectionId", connectionId);
                        cmd.Parameters.AddWithValue("@skip", skip);
                        cmd.Parameters.AddWithValue("@rowLimit", rowLimit);

                        using (var myReader = cmd.ExecuteReader())
                        {
                            while (myReader.Read())
                            {
                                // CreateGroupGroup returns a GroupGroup, which this IGroupMember
                                // list accepts as one.
                                entryItems.Add(CreateGroupGroup(myReader));
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    _logger.Error(nameof(GetGroupsByConnectionId), ex);
                    throw;
                }
                finally
                {
                    _logger.Debug($"{nameof(GetGroupsByConnectionId)} Completed. Elapsed: {sw.ElapsedMilliseconds}ms");
                }
            }
            return entryItems;
        }
        public ICollection<IGroupMember> GetGroupsByGroupId(int connectionId, int groupId)
        {
            // Group-level reads by group id follow the same skip and short-page rules as
            // GetUsersByGroupId.
            var entryItems = new List<IGroupMember>();
            ICollection<IGroupMember> items;
            var skip = 0;

            do
            {
                // fetch 25,000 records at a time
                items = GetGroupsByGroupId(connectionId, groupId, skip, _sqlRetrievalSize);
                entryItems.AddRange(items);
                skip = skip + items.Count;
            } while (items.Count > 0 && items.Count == _sqlRetrievalSize);

            return entryItems;
        }

        private ICollection<IGroupMember> GetGroupsByGroupId(int connectionId, int groupId, int skip = 0, int rowLimit = 4000)
        {
            _logger.Debug($"GetGroupsByGroupId Starting");
            var sw = Stopwatch.StartNew();
            var entryItems = new List<IGroupMember>();

            using (var conn = new SqlConnection(_connectionString))
            {
                try
                {
                    conn.OpenWithRetry();

                    using (var cmd = new SqlCommand("RetrieveGroupGroupsById", conn))
                    {
                        cmd.CommandType = CommandType.StoredProcedure;
                        cmd.Parameters.AddWithValue("@connectionId", connectionId);
                        cmd.Parameters.AddWithValue("@groupId", groupId);
                        cmd.Parameters.AddWithValue("@skip", skip);
                        cmd.Parameters.AddWithValue("@rowLimit", rowLimit);
                        using (var myReader = cmd.ExecuteReader())
                        {
                            while (myReader.Read())
                            {
                                entryItems.Add(CreateGroupGroup(myReader));
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Logged and rethrown, ending the wrapper's loop without a partial result.
                    _logger.Error(nameof(GetGroupsByGroupId), ex);
                    throw;
                }
                finally
                {
                    _logger.Debug($"{nameof(GetGroupsByGroupId)} Completed. Elapsed: {sw.ElapsedMilliseconds}ms");
                }
            }
            return entryItems;
        }

        public ICollection<IGroupMember> GetGroupsBySourceId(int connectionId, string groupSourceId)
        {
            // Pages group-group rows by groupSourceId; null handling of the string matches
            // GetUsersBySourceId.
            var entryItems = new List<IGroupMember>();
            ICollection<IGroupMember> items;
            var skip = 0;

            do
            {
                // fetch 25,000 records at a time
                items = GetGroupsBySourceId(connectionId, groupSourceId, skip, _sqlRetrievalSize);
                entryItems.AddRange(items);
                skip = skip + items.Count;
            } while (items.Count > 0 && items.Count == _sqlRetrievalSize);

            return entryItems;
        }

        /// <summary>
        /// One page from RetrieveGroupGroupsBySourceId; the string parameter is typed nvarchar by
        /// AddWithValue.
        /// </summary>
        private ICollection<IGroupMember> GetGroupsBySourceId(int connectionId, string groupSourceId, int skip = 0, int rowLimit = 4000)
        {
            _logger.Debug($"GetGroupsBySourceId Starting");
            var sw = Stopwatch.StartNew();
            var entryItems = new List<IGroupMember>();

            using (var conn = new SqlConnection(_connectionString))
            {
                try
                {
                    conn.OpenWithRetry();

                    using (var cmd = new SqlCommand("RetrieveGroupGroupsBySourceId", conn))
                    {
                        cmd.CommandType = CommandType.StoredProcedure;
                        cmd.Parameters.AddWithValue("@connectionId", connectionId);
                        cmd.Parameters.AddWithValue("@groupSourceId", groupSourceId);
                        cmd.Parameters.AddWithValue("@skip", skip);
                        cmd.Parameters.AddWithValue("@rowLimit", rowLimit);

                        using (var myReader = cmd.ExecuteReader())
                        {
                            while (myReader.Read())
                            {
                                entryItems.Add(CreateGroupGroup(myReader));
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    _logger.Error(nameof(GetGroupsBySourceId), ex);
                    throw;
                }
                finally
                {
                    _logger.Debug($"{nameof(GetGroupsBySourceId)} Completed. Elapsed: {sw.ElapsedMilliseconds}ms");
                }
            }
            return entryItems;
        }

        public ICollection<IGroupMember> GetGroupsByAdAccount(int connectionId, string groupAdAccount)
        {
            // Pages group-group rows by groupAdAccount until a page returns fewer than 25,000
            // rows.
            var entryItems = new List<IGroupMember>();
            ICollection<IGroupMember> items;
            var skip = 0;

            do
            {
                // fetch 25,000 records at a time
                items = GetGroupsByAdAccount(connectionId, groupAdAccount, skip, _sqlRetrievalSize);
                entryItems.AddRange(items);
                skip = skip + items.Count;
            } while (items.Count > 0 && items.Count == _sqlRetrievalSize);

            return entryItems;
        }

        /// <summary>
        /// Declared to return List rather than ICollection; the wrapper stores it in an ICollection
        /// variable either way.
        /// </summary>
        private List<IGroupMember>
            GetGroupsByAdAccount(int connectionId, string groupAdAccount, int skip = 0, int rowLimit = 4000)
        {
            _logger.Debug($"GetGroupsByAdAccount Starting");
            var sw = Stopwatch.StartNew();
            var entryItems = new List<IGroupMember>();

            using (var conn = new SqlConnection(_connectionString))
            {
                try
                {
                    conn.OpenWithRetry();

                    using (var cmd = new SqlCommand("RetrieveGroupGroupsByAdAccount", conn))
                    {
                        cmd.CommandType = CommandType.StoredProcedure;
                        cmd.Parameters.AddWithValue("@connectionId", connectionId);
                        cmd.Parameters.AddWithValue("@groupAdAccount", groupAdAccount);
                        cmd.Parameters.AddWithValue("@skip", skip);
                        cmd.Parameters.AddWithValue("@rowLimit", rowLimit);

                        using (var myReader = cmd.ExecuteReader())
                        {
                            while (myReader.Read())
                            {
                                entryItems.Add(CreateGroupGroup(myReader));
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Logged and rethrown like every other procedure-based reader.
                    _logger.Error(nameof(GetGroupsByAdAccount), ex);
                    throw;
                }
                finally
                {
                    _logger.Debug($"{nameof(GetGroupsByAdAccount)} Completed. Elapsed: {sw.ElapsedMilliseconds}ms");
                }
            }
            return entryItems;
        }

        /// <summary>
        /// Same repeat-until-zero purge as PurgeUsers, against PurgeGroupGroups. Example: counts of
        /// 25,000, 3 and 0 give 25,003 after three calls.
        /// </summary>
        public int PurgeGroups(int connectionId)
        {
            _logger.Debug($"PurgeGroups Starting");
            var sw = Stopwatch.StartNew();
            var totalRecordsDeleted = 0;

            using (var conn = new SqlConnection(_connectionString))
            {
                try
                {
                    conn.OpenWithRetry();

                    using (var cmd = new SqlCommand("PurgeGroupGroups", conn))
                    {
                        cmd.CommandType = CommandType.StoredProcedure;
                        cmd.Parameters.AddWithValue("@connectionId", connectionId);
                        cmd.Parameters.AddWithValue("@rowLimit", _purgeChunkSize);

                        int deletedRecords;
                        do
                        {
                            deletedRecords = cmd.ExecuteNonQuery();
                            totalRecordsDeleted += deletedRecords;
                        } while (deletedRecords > 0);
                    }

                    // The finally block below logs the elapsed time before this value is returned.
                    return totalRecordsDeleted;
                }
                catch (Exception ex)
                {
                    _logger.Error(nameof(PurgeGroups), ex);
                    throw;
                }
                finally
                {
                    _logger.Debug($"{nameof(PurgeGroups)} Completed. Elapsed: {sw.ElapsedMilliseconds}ms");
                }
            }
        }
        #endregion

        public void MergeGroups(IEnumerable<IGroupMember> groupGroups, bool initialSecuritySync = false)
        {
            // Mirrors MergeUsers. The one-argument MergeGroups is public, though, so callers can
            // reach the merge path directly and bypass this flag.
            if (initialSecuritySync)
            {
                InsertGroups(groupGroups);
            }
            else
            {
                // Resolves to the one-argument overload, by the same rule that keeps MergeUsers
                // from calling itself.
                MergeGroups(groupGroups);
            }
        }

        /// <summary>
        /// Sends one MergeGroupGroups call per ParentId, deleted rows with their flag. Unlike
        /// MergeUsers, rows are not de-duplicated here.
        /// </summary>
        public void MergeGroups(IEnumerable<IGroupMember> groupGroups)
        {
            // As in MergeUsers, groupGroups may be enumerated several times: here, by GroupBy and
            // by the final log.
            _logger.Debug($"[{nameof(MergeGroups)}]Started. Items:{groupGroups.Count()}");
            var swTotal = Stopwatch.StartNew();

            using (var conn = new SqlConnection(_connectionString))
            {
                try
                {
                    conn.OpenWithRetry();
                    using (var cmd = new SqlCommand("MergeGroupGroups", conn))
                    {
                        cmd.CommandType = CommandType.StoredProcedure;
                        // Every row of one parent goes into a single table, however many rows that
                        // is. Nothing here caps the size of one call.
                        var updateGroups = groupGroups.GroupBy(t => t.ParentId);
                        // Declared outside the loop and replaced after each call. Without that
                        // reset, each parent's table would also carry every earlier parent's rows.
                        var groupValues = new List<IGroupMember>();
                        foreach (var updateGroup in updateGroups)
                        {
                            foreach (var item in updateGroup)
                            {
                                groupValues.Add(item);
                            }
                            var sw = Stopwatch.StartNew();
                            // Removed again after execution, so the next parent adds its own table
                            // instead of stacking a second @groupGroupItems on the reused command.
                            cmd.Parameters.AddWithValue("@groupGroupItems", CreateGroupMemberTable(groupValues));

                            cmd.ExecuteNonQuery();
                            cmd.Parameters.RemoveAt("@groupGroupItems");
                            _logger.Debug($"[{nameof(MergeGroups)}]Batch of {groupValues.Count} Completed. Elapsed:{sw.Elapsed}");
                            groupValues = new List<IGroupMember>();
                        }
                    }
                }
                catch (Exception ex)
                {
                    _logger.Error($"[{nameof(MergeGroups)}]", ex);
                    throw;
                }
            }

            // Logs the input count; rows are sent without de-duplication, so it matches the rows
            // sent.
            _logger.Info($"[{nameof(MergeGroups)}]Completed. Items:{groupGroups.Count()} Elapsed:{swTotal.Elapsed}");
        }

        /// <summary>
        /// Initial-sync insert for group-group rows. Unlike InsertUsers, it keeps duplicate rows,
        /// reuses one command and cuts batches at _mergeChunkSize.
        /// </summary>
        private Dictionary<string, int> InsertGroups(IEnumerable<IGroupMember> groupGroups)
        {
            _logger.Debug($"[{nameof(InsertGroups)}]Started. Items:{groupGroups.Count()}");
            var swTotal = Stopwatch.StartNew();

            var uniqueGroupValues = new Dictionary<string, int>();

            using (var conn = new SqlConnection(_connectionString))
            {
                try
                {
                    conn.OpenWithRetry();
                    using (var cmd = new SqlCommand("InsertGroupGroups", conn))
                    {
                        cmd.CommandType = CommandType.StoredProcedure;
                        
                        // Pending batch; replaced with a new list after every send.
                        var groupValues = new List<IGroupMember>();
                        foreach (var groupGroup in groupGroups)
                        {
                            groupValues.Add(groupGroup);
                            // send the records in batches of 5,000
                            if (groupValues.Count % _mergeChunkSize == 0)
                            {
                                // Reached exactly when the list holds 5,000 rows, because it
                                // restarts empty after each send. Example: 12,000 rows send 5,000
                                // and 5,000 here and 2,000 after the loop. 10,000 rows send two
                                // full batches and nothing after.
                                var sw = Stopwatch.StartNew();
                                cmd.Parameters.AddWithValue("@groupGroupItems", CreateGroupMemberTable(groupValues));

                                cmd.ExecuteNonQuery();
                                _logger.Debug($"[{nameof(InsertGroups)}]Batch of {groupValues.Count} Completed. Elapsed:{sw.Elapsed}");
                                // Keeps exactly one @groupGroupItems on the reused command before
                                // the next batch adds its table.
                                cmd.Parameters.RemoveAt("@groupGroupItems");
                                groupValues = new List<IGroupMember>();
                            }
                        }

                        // process remaining records (in the last iteration)
                        if (groupValues.Count > 0)
                        {
                            // Empty input skips this block and sends no call at all. The parameter
                            // is left in place because the command is disposed right after.
                            cmd.Parameters.AddWithValue("@groupGroupItems", CreateGroupMemberTable(groupValues));

                            var sw = Stopwatch.StartNew();
                            cmd.ExecuteNonQuery();
                            _logger.Debug($"[{nameof(InsertGroups)}]Batch of {groupValues.Count} Completed. Elapsed:{sw.Elapsed}");
                        }
                    }
                }
                catch (Exception ex)
                {
                    _logger.Error(nameof(InsertGroups), ex);
                    throw;
                }
            }

            _logger.Info($"[{nameof(InsertGroups)}]Completed. Items:{groupGroups.Count()} Elapsed:{swTotal.Elapsed}");
            return uniqueGroupValues;
        }

        /// <summary>
        /// Same mapping rules as CreateGroupUser, but builds a GroupGroup: int columns are cast
        /// directly, missing strings become empty, and a non-DateTime ModifiedAt becomes the
        /// current UTC time.
        /// </summary>
        private static GroupGroup CreateGroupGroup(IDataRecord record)
        {
            return new GroupGroup
            {
                ConnectionId = (int) record["ConnectionId"],
                ParentId = (int) record["ParentId"],
                Id = (int) record["Id"],
                GroupSourceId = record["GroupSourceId"] as string ?? string.Empty,
                GroupAdSid = record["GroupAdSid"] as string ?? string.Empty,
                GroupAdAccount = record["GroupAdAccount"] as string ?? string.Empty,
                SourceId = record["SourceId"] as string ?? string.Empty,
                AdSid = record["AdSid"] as string ?? string.Empty,
                AdAccount = record["AdAccount"] as string ?? string.Empty,
                ModifiedAt = DateTime.SpecifyKind(record["ModifiedAt"] is DateTime modifiedAt ? modifiedAt : DateTime.UtcNow, DateTimeKind.Utc),
            };
        }

        private static DataTable CreateGroupMemberTable(List<IGroupMember> items)
        {
            // Rows.Add fills columns by position, so the arguments must stay in the Columns.Add
            // order: ConnectionId, ParentId, Id, IsDeleted. The second column is named ParentIdId
            // and holds ParentId. Example: an item (1, 5, 20, not deleted) becomes the row 1, 5,
            // 20, false.
            var dt = new DataTable();
            dt.Columns.Add("ConnectionId", typeof(int));
            dt.Columns.Add("ParentIdId", typeof(int));
            dt.Columns.Add("Id", typeof(int));
            dt.Columns.Add("Deleted", typeof(bool));

            // Only these four values travel to the database. String fields and ModifiedAt on the
            // items are not sent.
            foreach (var item in items)
            {
                dt.Rows.Add
                (
                    item.ConnectionId,
                    item.ParentId,
                    item.Id,
                    item.IsDeleted
                );
            }

            return dt;
        }

        /// <summary>
        /// Returns (Id, ParentId) pairs for every GroupUser row of the connection, using an inline
        /// OFFSET/FETCH query. It opens with Open rather than OpenWithRetry and has no catch, so
        /// exceptions propagate without the error log the other methods write.
        /// </summary>
        public List<ValueTuple<int, int>> GetGroupUsersByConnectionIdPaged(int connectionId, int pageSize)
        {
            using var connection = new SqlConnection(_connectionString);
            connection.Open();

            using var endTokenCommand = new SqlCommand();
            endTokenCommand.Connection = connection;
            // ORDER BY ParentId, Id gives OFFSET a fixed order, so pages neither overlap nor skip
            // while the rows stay unchanged. WITH (NOLOCK) reads at read-uncommitted level without
            // taking shared locks.
            endTokenCommand.CommandText = @"SELECT
                                         Id,
                                         ParentId
                                        FROM
                                         GroupUser WITH (NOLOCK)
                                        WHERE
                                         ConnectionId = @ConnectionId
                                        ORDER BY
                                         ParentId,
                                         Id
                                        OFFSET @Offset ROWS
                                        FETCH NEXT @Count ROWS ONLY";
            endTokenCommand.Parameters.Add("@ConnectionId", SqlDbType.Int);
            endTokenCommand.Parameters.Add("@Offset", SqlDbType.Int);
            endTokenCommand.Parameters.Add("@Count", SqlDbType.Int);
            // Prepared once after every parameter has an explicit SqlDbType, which
            // SqlCommand.Prepare requires. Only @Offset changes from page to page.
            endTokenCommand.Prepare();
            endTokenCommand.Parameters["@ConnectionId"].Value = connectionId;
            endTokenCommand.Parameters["@Count"].Value = pageSize;

            var offset = 0;
            var result = new List<ValueTuple<int, int>>();
            // Example: pageSize 1,000 over 2,500 rows reads offsets 0, 1,000 and 2,000, and the
            // 500-row page ends the loop. With exactly 2,000 rows, a third read returns 0 rows and
            // ends it.
            while (true)
            {
                _logger.Debug("Get one page of group-user relation - Started");
                var stopwatch = Stopwatch.StartNew();
                endTokenCommand.Parameters["@Offset"].Value = offset;
                // using var disposes the reader at the end of each pass, and on break. A
                // connection without MARS allows only one open reader, so this must happen before
                // the next ExecuteReader.
                using var reader = endTokenCommand.ExecuteReader();
                var recordsInPage = 0;
                while (reader.Read())
                {
                    recordsInPage++;
                    // The tuple order is (Id, ParentId), the reverse of the ORDER BY.
                    result.Add(new ValueTuple<int, int>((int)reader["Id"], (int)reader["ParentId"]));
                }
                _logger.Debug($"Get one page of group-user relation - Finished ({stopwatch.ElapsedMilliseconds}ms)");
                if (recordsInPage < pageSize)
                {
                    break;
                }

                // Advances by pageSize, not by rows read; the two are equal whenever the loop
                // continues.
                offset += pageSize;
            }

            return result;
        }

        /// <summary>
        /// Same paging as GetGroupUsersByConnectionIdPaged, over the GroupGroup table. Results are
        /// (Id, ParentId) pairs in ParentId, Id order, and exceptions propagate without being
        /// logged.
        /// </summary>
        public List<ValueTuple<int, int>> GetGroupGroupsByConnectionIdPaged(int connectionId, int pageSize)
        {
            using var connection = new SqlConnection(_connectionString);
            connection.Open();

            using var endTokenCommand = new SqlCommand();
            endTokenCommand.Connection = connection;
            endTokenCommand.CommandText = @"SELECT
                                         Id,
                                         ParentId
                                        FROM
                                         GroupGroup WITH (NOLOCK)
                                        WHERE
                                         ConnectionId = @ConnectionId
                                        ORDER BY
                                         ParentId,
                                         Id
                                        OFFSET @Offset ROWS
                                        FETCH NEXT @Count ROWS ONLY";
            endTokenCommand.Parameters.Add("@ConnectionId", SqlDbType.Int);
            endTokenCommand.Parameters.Add("@Offset", SqlDbType.Int);
            endTokenCommand.Parameters.Add("@Count", SqlDbType.Int);
            endTokenCommand.Prepare();
            endTokenCommand.Parameters["@ConnectionId"].Value = connectionId;
            endTokenCommand.Parameters["@Count"].Value = pageSize;

            var offset = 0;
            var result = new List<ValueTuple<int, int>>();
            while (true)
            {
                _logger.Debug("Get one page of group-group relation - Started");
                var stopwatch = Stopwatch.StartNew();
                endTokenCommand.Parameters["@Offset"].Value = offset;
                // Disposed at the end of each pass, before the next page executes on the same
                // connection.
                using var reader = endTokenCommand.ExecuteReader();
                var recordsInPage = 0;
                while (reader.Read())
                {
                    recordsInPage++;
                    result.Add(new ValueTuple<int, int>((int)reader["Id"], (int)reader["ParentId"]));
                }
                _logger.Debug($"Get one page of group-group relation - Finished ({stopwatch.ElapsedMilliseconds}ms)");
                // A short page, including an empty one, is the only way out of this loop.
                if (recordsInPage < pageSize)
                {
                    break;
                }

                offset += pageSize;
            }

            return result;
        }


        /// <summary>
        /// Sends every (connection, user identifier) pair and every (connection, static group
        /// identifier) pair to RetrieveGroupsForUsers as two table parameters. Each returned row
        /// becomes a UserGroupItem.
        /// </summary>
        public IEnumerable<UserGroupItem> GetGroupsForUsers(IEnumerable<string> userDisplayIdentifiers, List<string> staticGroupDisplayIdentifiers, IEnumerable<int> connectionIds)
        {
            var entryItems = new List<UserGroupItem>();
            var userTable = new DataTable();
            userTable.Columns.Add("ConnectionId", typeof(int));
            userTable.Columns.Add("AdAccount", typeof(string));

            // Cross product in connection-major order: 2 connections and 3 identifiers give 6
            // rows, with all identifiers for the first connection listed first. An empty input on
            // either side leaves the table empty, and it is still sent.
            foreach (int connectionId in connectionIds)
            {
                foreach (string adAccount in userDisplayIdentifiers)
                userTable.Rows.Add(connectionId, adAccount);
            }

            var groupTable = new DataTable();
            groupTable.Columns.Add("ConnectionId", typeof(int));
            groupTable.Columns.Add("AdAccount", typeof(string));

            // connectionIds is enumerated a second time here, so a lazy sequence must yield the
            // same ids again.
            foreach (int connectionId in connectionIds)
            {
                foreach (string adAccount in staticGroupDisplayIdentifiers)
                    groupTable.Rows.Add(connectionId, adAccount);
            }

            _logger.Debug($"GetGroupsForUsers Starting");
            var sw = Stopwatch.StartNew();
            var myGroupMemberList = new Dictionary<string, HashSet<int>>();
            using (var conn = new SqlConnection(_connectionString))
            {
                try
                {
                    conn.OpenWithRetry();

                    using (var cmd = new SqlCommand("RetrieveGroupsForUsers", conn))
                    {
                        cmd.CommandType = CommandType.StoredProcedure;
                        // AddWithValue with a DataTable produces a structured parameter. No
                        // TypeName is set, unlike in GetParentGroupsForSpecificGroups.
                        cmd.Parameters.AddWithValue("@users", userTable);
                        cmd.Parameters.AddWithValue("@groups", groupTable);

                        using (var myReader = cmd.ExecuteReader())
                        {
                            while (myReader.Read())
                            {
                                // ConnectionId and GroupId are cast directly and throw on NULL.
                                // GroupLevels passes through MyToString and then Trim, so
                                // surrounding whitespace is dropped.
                                entryItems.Add(new UserGroupItem
                                {
                                    ConnectionId = (int)myReader["ConnectionId"],
                                    GroupId = (int)myReader["GroupId"],
                                    GroupLevels = myReader["GroupLevels"].MyToString().Trim(),
                                });
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Logged and rethrown; no partial list reaches the caller.
                    _logger.Error(nameof(GetGroupsForUsers), ex);
                    throw;
                }
                finally
                {
                    _logger.Debug($"{nameof(GetGroupsForUsers)} Completed. Elapsed: {sw.ElapsedMilliseconds}ms");
                }
            }

            return entryItems;
        }

        /// <summary>
        /// Sends every (group id, connection id) pair to GetGroupHierarchy and returns its rows in
        /// the same UserGroupItem shape as GetGroupsForUsers.
        /// </summary>
        public IEnumerable<UserGroupItem> GetParentGroupsForSpecificGroups(
            IEnumerable<int> groupIds, 
            IEnumerable<int> connectionIds)
        {
            var entryItems = new List<UserGroupItem>();
            // Cross product in group-major order: groups 7, 9 and connections 1, 2 give (7,1),
            // (7,2), (9,1), (9,2). connectionIds is enumerated once per group id, and ToList runs
            // the query a single time.
            var groupIdConnectionIdMapped = groupIds.SelectMany(groupId => connectionIds, (groupId, connectionId) => new { groupId, connectionId }).ToList();
            var inputTable = new DataTable();
            // Columns run GroupId then ConnectionId, the reverse of the other tables in this
            // class, and the Rows.Add below follows that order.
            inputTable.Columns.Add("GroupId", typeof(int));
            inputTable.Columns.Add("ConnectionId", typeof(int));

            foreach (var item in groupIdConnectionIdMapped)
            {
                inputTable.Rows.Add(item.groupId, item.connectionId);
            }

            _logger.Debug($"GetParentGroupsForSpecificGroups Starting");
            var sw = Stopwatch.StartNew();

            using (var conn = new SqlConnection(_connectionString))
            {
                try
                {
                    conn.OpenWithRetry();

                    using (var cmd = new SqlCommand("GetGroupHierarchy", conn))
                    {
                        cmd.CommandType = CommandType.StoredProcedure;
                        SqlParameter param = cmd.Parameters.AddWithValue("@GroupConnectionIds", inputTable);
                        // Set explicitly, along with the table type name, so the parameter binds
                        // to dbo.GroupConnectionTableType.
                        param.SqlDbType = SqlDbType.Structured;
                        param.TypeName = "dbo.GroupConnectionTableType";

                        using (var myReader = cmd.ExecuteReader())
                        {
                            while (myReader.Read())
                            {
                                // Mapped the same way as in GetGroupsForUsers: direct int casts,
                                // and GroupLevels trimmed.
                                entryItems.Add(new UserGroupItem
                                {
                                    ConnectionId = (int)myReader["ConnectionId"],
                                    GroupId = (int)myReader["GroupId"],
                                    GroupLevels = myReader["GroupLevels"].MyToString().Trim(),
                                });
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Logged and rethrown; the finally block still records the elapsed time.
                    _logger.Error(nameof(GetParentGroupsForSpecificGroups), ex);
                    throw;
                }
                finally
                {
                    _logger.Debug($"{nameof(GetParentGroupsForSpecificGroups)} Completed. Elapsed: {sw.ElapsedMilliseconds}ms");
                }
            }

            return entryItems;
        }
    }
}
