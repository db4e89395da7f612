/*
 * Reads, merges and purges group-level rows in SQL Server, opening a new connection on each call.
 * Reads come in pages: the public GetGroupLevelsBySourceId calls its private overload with a
 * growing skip until a page comes back short, and GetGroupLevelsByConnectionIdPaged does the same
 * with an OFFSET/FETCH query. MergeGroupLevels sends items as table-valued batches, and
 * PurgeGroupLevels reruns its procedure until a round reports no rows. Each stored-procedure
 * method logs its start, its elapsed time and any error, then rethrows the error.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Reflection;
using Microsoft.Data.SqlClient;
using DorbeRex.Search.Logging;
using DorbeRex.Search.Service.Interfaces.V4;

namespace DorbeRex.Search.DataAccess
{
    public class DbGroupLevelService : IGroupLevelService
    {
        /// <summary>
        /// Number of group levels sent per MergeGroupLevels execution. A smaller last batch is sent
        /// after the loop.
        /// </summary>
        private const int _mergeChunkSize = 5000;
        /// <summary>
        /// Row limit passed to the purge procedure on each round.
        /// </summary>
        private const int _purgeChunkSize = 25000;
        /// <summary>
        /// Page size used by the public GetGroupLevelsBySourceId. A page of exactly this size
        /// triggers another fetch.
        /// </summary>
        private const int _sqlRetrievalSize = 25000;
        private static readonly ILogger _logger = LogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType);
        private readonly string _connectionString;

        public DbGroupLevelService(string connectionString)
        {
            _connectionString = connectionString;
        }

        /// <summary>
        /// Collects every page. Example: 60000 matching rows come back as 25000, 25000 and 10000,
        /// and the short third page ends the loop with 60000 items. With exactly 50000 rows, a
        /// third call returns 0 rows and ends it.
        /// </summary>
        public ICollection<GroupLevel> GetGroupLevelsBySourceId(int connectionId, string sourceId)
        {
            List<GroupLevel> all = new List<GroupLevel>();

            ICollection<GroupLevel> res;
            int skip = 0;
            do
            {
                res = GetGroupLevelsBySourceId(connectionId, sourceId, skip, _sqlRetrievalSize);
                all.AddRange(res);
                // Skip grows by the rows actually returned, so it always equals the offset of the
                // next page.
                skip += res.Count;
            }
            while (res.Count > 0 && res.Count == _sqlRetrievalSize);
            return all;
        }

        /// <summary>
        /// Fetches one page through RetrieveGroupLevelsBySourceId. The defaults only matter for
        /// direct calls, because the public overload passes both skip and rowLimit.
        /// </summary>
        private ICollection<GroupLevel> GetGroupLevelsBySourceId(int connectionId, string sourceId, int skip = 0, int rowLimit = 4000)
        {
            _logger.Debug("GetGroupLevelsBySourceId Starting");
            Stopwatch bench = Stopwatch.StartNew();
            var result = new List<GroupLevel>();


            using (var conn = new SqlConnection(_connectionString))
            {
                try
                {
                    conn.OpenWithRetry();
                    using (var cmd = new SqlCommand("RetrieveGroupLevelsBySourceId", conn))
                    {
                        cmd.CommandType = CommandType.StoredProcedure;
                        cmd.Parameters.AddWithValue("@connectionId", connectionId);
                        // A null sourceId is sent as DBNull, because a parameter whose value is
                        // plain null is not sent with the command.
                        cmd.Parameters.AddWithValue("@sourceId", (object)sourceId ?? DBNull.Value);
                        cmd.Parameters.AddWithValue("@skip", skip);
                        cmd.Parameters.AddWithValue("@rowLimit", rowLimit);

                        using (SqlDataReader reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                result.Add(CreateGroupLevel(reader));
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    // The exception is logged with the method name and rethrown unchanged. The
                    // finally block logs the elapsed time whether the call succeeds or fails.
                    _logger.Error(MethodInfo.GetCurrentMethod().Name, e);
                    throw;
                }
                finally
                {
                    _logger.Debug($"{MethodInfo.GetCurrentMethod().Name} Completed. Elapsed: {bench.ElapsedMilliseconds}ms");
                }
            }

            return result;
        }

        /// <summary>
        /// Streams groupLevels to the MergeGroupLevels procedure in chunks over one connection and
        /// one command. The sequence is enumerated once, and empty input runs no command.
        /// </summary>
        public void MergeGroupLevels(IEnumerable<GroupLevel> groupLevels)
        {
            _logger.Debug("MergeGroupLevels Starting");
            Stopwatch bench = Stopwatch.StartNew();


            using (var conn = new SqlConnection(_connectionString))
            {
                try
                {
                    conn.OpenWithRetry();
                    using (var cmd = new SqlCommand("MergeGroupLevels", conn))
                    {
                        cmd.CommandType = CommandType.StoredProcedure;
                        List<GroupLevel> chunk = new List<GroupLevel>();
                        foreach (var gl in groupLevels)
                        {
                            chunk.Add(gl);

                            Stopwatch batchBench = Stopwatch.StartNew();
                            try
                            {
                                if (chunk.Count >= _mergeChunkSize)
                                {
                                    // The table parameter is added, executed and removed on each
                                    // batch, so the reused command carries only the current chunk
                                    // on the next round.
                                    cmd.Parameters.AddWithValue("@groupLevelItems", CreateGroupLevelTable(chunk));
                                    cmd.ExecuteNonQuery();
                                    cmd.Parameters.RemoveAt("@groupLevelItems");
                                    // A fresh list starts the next chunk. Clearing the old one is
                                    // not needed because its table has already been sent.
                                    chunk = new List<GroupLevel>();
                                }
                            }
                            finally
                            {
                                _logger.Debug($"{MethodInfo.GetCurrentMethod().Name} Batch of {chunk.Count} Completed. Elapsed: {batchBench.ElapsedMilliseconds}ms");
                            }


                        }

                        // Sends the leftover items. Example: 12000 items make two full batches of
                        // 5000 inside the loop and 2000 here.
                        if (chunk.Count > 0)
                        {
                            Stopwatch batchBench = Stopwatch.StartNew();
                            try
                            {
                                cmd.Parameters.AddWithValue("@groupLevelItems", CreateGroupLevelTable(chunk));
                                cmd.ExecuteNonQuery();
                            }
                            finally
                            {
                                _logger.Debug($"{MethodInfo.GetCurrentMethod().Name} Batch of {chunk.Count} Completed. Elapsed: {batchBench.ElapsedMilliseconds}ms");
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    _logger.Error(MethodInfo.GetCurrentMethod().Name, e);
                    throw;
                }
                finally
                {
                    _logger.Debug($"{MethodInfo.GetCurrentMethod().Name} Completed. Elapsed: {bench.ElapsedMilliseconds}ms");
                }
            }
        }

        /// <summary>
        /// Removes a connection's group levels in rounds of at most 25000 rows by rerunning the
        /// same command, and returns the summed affected-row count. The loop relies on the count
        /// the procedure reports and stops at the first round that reports zero or less.
        /// </summary>
        public int PurgeGroupLevels(int connectionId)
        {
            _logger.Debug("PurgeGroupLevels Starting");
            Stopwatch bench = Stopwatch.StartNew();


            int total = 0;
            using (var conn = new SqlConnection(_connectionString))
            {
                try
                {
                    conn.OpenWithRetry();
                    using (var cmd = new SqlCommand("PurgeGroupLevels", conn))
                    {
                        cmd.CommandType = CommandType.StoredProcedure;
                        cmd.Parameters.AddWithValue("@connectionId", connectionId);
                        cmd.Parameters.AddWithValue("@rowLimit", _purgeChunkSize);

                        int rowsAffected = 0;
                        do
                        {
                            rowsAffected = cmd.ExecuteNonQuery();
                            total += rowsAffected;

                        }
                        while (rowsAffected > 0);

                        // Returning from inside the using block still runs the finally logging and
                        // disposes the command and connection.
                        return total;
                    }
                }
                catch (Exception e)
                {
                    _logger.Error(MethodInfo.GetCurrentMethod().Name, e);
                    throw;
                }
                finally
                {
                    _logger.Debug($"{MethodInfo.GetCurrentMethod().Name} Completed. Elapsed: {bench.ElapsedMilliseconds}ms");
                }
            }

        }

        /// <summary>
        /// Maps one reader row. The direct casts need non-null values of these exact types, so a DB
        /// NULL in any of these columns throws InvalidCastException.
        /// </summary>
        private static GroupLevel CreateGroupLevel(IDataRecord record)
        {
            return new GroupLevel
            {
                ConnectionId = (int)record["ConnectionId"],
                GroupId = (int)record["GroupId"],
                Level = (string)record["Level"],
                GroupSourceId = (string)record["GroupSourceId"],
                ModifiedAt = DateTime.SpecifyKind((DateTime)record["ModifiedAt"], DateTimeKind.Utc)
            };
        }

        private static DataTable CreateGroupLevelTable(List<GroupLevel> items)
        {

            DataTable dataTable = new DataTable();
            dataTable.Columns.Add("ConnectionId", typeof(Int32));
            dataTable.Columns.Add("GroupId", typeof(Int32));
            dataTable.Columns.Add("Level", typeof(string));

            foreach (var item in items)
            {
                
                dataTable.Rows.Add(item.ConnectionId, item.GroupId, item.Level);
            }

            return dataTable;
        }

        /// <summary>
        /// Returns every (GroupId, Level) pair for a connection, reading pageSize rows at a time
        /// with one prepared query on one open connection. Unlike the other methods, it opens with
        /// plain Open and logs no errors. Example: with pageSize 1000 and 2500 rows, offsets 0,
        /// 1000 and 2000 return 1000, 1000 and 500 rows.
        /// </summary>
        public List<(int GroupId, string Level)> GetGroupLevelsByConnectionIdPaged(int connectionId, int pageSize)
        {
            using (var conn = new SqlConnection(_connectionString))
            {
                conn.Open();

                using (var cmd = new SqlCommand())
                {
                    cmd.Connection = conn;
                    // ORDER BY on GroupId and Level gives OFFSET a fixed order, so while the data
                    // is unchanged, pages neither overlap nor skip rows. NOLOCK reads do not wait
                    // on locks and can see uncommitted changes.
                    cmd.CommandText = @"SELECT
                                         GroupId,
                                         Level
                                        FROM
                                         GroupLevel WITH (NOLOCK)
                                        WHERE
                                         ConnectionId = @ConnectionId
                                        ORDER BY
                                         GroupId,
                                         Level
                                        OFFSET @Offset ROWS
                                        FETCH NEXT @Count ROWS ONLY";

                    cmd.Parameters.Add("@ConnectionId", SqlDbType.Int);
                    cmd.Parameters.Add("@Offset", SqlDbType.Int);
                    cmd.Parameters.Add("@Count", SqlDbType.Int);

                    // The parameters are declared with their types before Prepare, and only their
                    // values change afterwards.
                    cmd.Prepare();

                    cmd.Parameters["@ConnectionId"].Value = connectionId;
                    cmd.Parameters["@Count"].Value = pageSize;

                    int offset = 0;
                    var ids = new List<(int GroupId, string Level)>();

                    while (true)
                    {
                        _logger.Debug("Get one page of group levels - Started");
                        var netBench = Stopwatch.StartNew();
                        cmd.Parameters["@Offset"].Value = offset;
                        using (var da = cmd.ExecuteReader())
                        {
                            var count = 0;
                            while (da.Read())
                            {
                                count++;
                                ids.Add(((int)da["GroupId"], (string)da["Level"]));
                            }

                            _logger.Debug($"Get one page of group levels - Finished ({netBench.ElapsedMilliseconds}ms)");

                            // A page shorter than pageSize is the last one. When the row count is
                            // an exact multiple of pageSize, one extra query returns nothing.
                            if (count < pageSize)
                                break;

                            offset += pageSize;
                        }
                    }

                    return ids;
                }
            }
        }
    }
}
