/*
 * Stores user mappings, which link a source identity to an AD account and SID for each connection,
 * in the UserMappings table. Single-row and filtered reads go through the inherited GetByFilter,
 * with column descriptors that convert each item to and from reader rows, plus an EF Core mapping
 * for the queryable path. Bulk writes skip that path: MergeUsers streams items in chunks of 5000
 * as a table-valued parameter to a stored procedure and collects the SourceId-to-Id pairs it
 * returns. Cloning a connection's mappings is likewise delegated to a stored procedure.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using DorbeRex.Search.DataAccess;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using System.Diagnostics;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using System.Data.Common;
using DorbeRex.Search.Logging;

namespace DorbeRex.Search.DataAccess.DbImpl
{
    internal class DbUserMappingService : DbQueryableDalServiceBase<UserMappingItem>, IUserMappingService
    {
        private static readonly ILogger _logger = LogManager.GetLogger(typeof(DbUserMappingService));
        /// <summary>
        /// Column descriptors pair each column name with its SqlDbType and serve both writing
        /// (CreateColumnValue) and reading (ReadColumnValue). ModifiedAt and IsUsed are used only
        /// for reading here.
        /// </summary>
        private static class Columns
        {
            public static readonly Column<int> ConnectionId = new Column<int>("ConnectionId", SqlDbType.Int);
            public static readonly Column<string> SourceId = new Column<string>("SourceId", SqlDbType.NVarChar);
            public static readonly Column<string> AdAccount = new Column<string>("AdAccount", SqlDbType.NVarChar);
            public static readonly Column<string> AdSid = new Column<string>("AdSid", SqlDbType.NVarChar);
            public static readonly Column<bool> IsActive = new Column<bool>("IsActive", SqlDbType.Bit);
            public static readonly Column<bool> IsValid = new Column<bool>("IsValid", SqlDbType.Bit);
            public static readonly Column<string> Alerts = new Column<string>("Alerts", SqlDbType.NVarChar);
            public static readonly Column<bool> IsManuallyDefined = new Column<bool>("IsManuallyDefined", SqlDbType.Bit);
            public static readonly Column<DateTime> ModifiedAt = new Column<DateTime>("ModifiedAt", SqlDbType.DateTime);
            public static readonly Column<bool> IsUsed = new Column<bool>("IsUsed", SqlDbType.Bit);
        }

        /// <summary>
        /// EF Core mapping for UserMappings keyed on Id. It ignores IsUsed, IsModified, NullableId
        /// and SecuritySyncProcessed, so EF never expects columns for them.
        /// </summary>
        class UserMappingsMap : IEntityTypeConfiguration<UserMappingItem>
        {
            public void Configure(EntityTypeBuilder<UserMappingItem> builder)
            {
                builder.ToTable("UserMappings");
                builder.HasKey(x => x.Id);

                builder.Property(x => x.Id).HasColumnName("Id");
                builder.Property(x => x.ConnectionId).HasColumnName("ConnectionId");
                builder.Property(x => x.Title).HasColumnName("Title");
                builder.Property(x => x.CreatedAt).HasColumnName("CreatedAt");
                builder.Property(x => x.ModifiedAt).HasColumnName("ModifiedAt");
                builder.Property(x => x.SourceId).HasColumnName("SourceId");
                builder.Property(x => x.IsValid).HasColumnName("IsValid");
                builder.Property(x => x.AdAccount).HasColumnName("AdAccount");
                builder.Property(x => x.AdSid).HasColumnName("AdSid");
                builder.Property(x => x.Alerts).HasColumnName("Alerts");
                builder.Property(x => x.IsActive).HasColumnName("IsActive");
                builder.Property(x => x.IsManuallyDefined).HasColumnName("IsManuallyDefined");
                builder.Ignore(x => x.IsUsed);
                builder.Ignore(x => x.IsModified);
                builder.Ignore(x => x.NullableId);
                builder.Ignore(x => x.SecuritySyncProcessed);
            }
        }

        /// <summary>
        /// Items per stored procedure call in MergeUsers and InsertUsers.
        /// </summary>
        private const int _mergeChunkSize = 5000;

        public DbUserMappingService(string connectionString) : base(connectionString, "UserMappings")
        {
        }

        public override UserMappingItem Create()
        {
            return new UserMappingItem();
        }

        public IEnumerable<UserMappingItem> GetActiveUsersByMasterIdWithPagination(int masterId)
        {
            // 'TRUE' and 'FALSE' are strings that SQL Server converts to bit values for the
            // comparison. Every matching row is returned in one call.
            string filter = "WHERE IsActive = 'TRUE' AND ConnectionId = @connectionId";
            return GetByFilter(filter, new SqlParameter("@connectionId", masterId));
        }

        public IEnumerable<UserMappingItem> GetInactiveUsersByMasterIdWithPagination(int masterId)
        {
            string filter = "WHERE IsActive = 'FALSE' AND ConnectionId = @connectionId";
            return GetByFilter(filter, new SqlParameter("@connectionId", masterId));
        }

        public IEnumerable<UserMappingItem> GetByUsernameAndConnectionId(string username, int connectionId)
        {
            // Only rows with IsValid = 1 can match, and the username is compared against
            // AdAccount.
            return GetByFilter(1, "WHERE ConnectionId = @connectionId And IsValid = 1 And AdAccount = @username",
                new SqlParameter("@connectionId", connectionId), new SqlParameter("@username", username));
        }

        public ICollection<UserMappingItem> GetValidByConnectionId(int connectionId, int skip = 0, int rowLimit = 4000)
        {
            // Sorting by Title and then Id gives a fixed order even when titles repeat, so pages
            // neither overlap nor skip rows. For example, skip 4000 with the default limit returns
            // rows 4001 to 8000.
            return GetByFilter("WHERE ConnectionId = @connectionId And IsValid = 1 ORDER BY Title,Id OFFSET @skip ROWS FETCH NEXT @rowLimit ROWS ONLY",
                new SqlParameter("@connectionId", connectionId),
                new SqlParameter("@skip", skip),
                new SqlParameter("@rowLimit", rowLimit));
        }

        public int DeleteByConnectionId(int connectionId)
        {
            // Removes every mapping of the connection, active or not, and returns whatever the
            // base DeleteByFilter reports.
            return DeleteByFilter("WHERE ConnectionId = @connectionId", new SqlParameter("@connectionId", connectionId));
        }

        protected override List<ColumnValueBase> CreateColumnValuesFromDataObject(UserMappingItem dataObject)
        {
            // Extends the base column list rather than replacing it. ModifiedAt and IsUsed are not
            // added here.
            List<ColumnValueBase> columnValues = base.CreateColumnValuesFromDataObject(dataObject);
            columnValues.Add(Columns.ConnectionId.CreateColumnValue(dataObject.ConnectionId));
            columnValues.Add(CommonColumns.Title.CreateColumnValue(dataObject.Title));
            columnValues.Add(Columns.SourceId.CreateColumnValue(dataObject.SourceId));
            columnValues.Add(Columns.AdAccount.CreateColumnValue(dataObject.AdAccount));
            columnValues.Add(Columns.AdSid.CreateColumnValue(dataObject.AdSid));
            columnValues.Add(Columns.IsActive.CreateColumnValue(dataObject.IsActive));
            columnValues.Add(Columns.IsValid.CreateColumnValue(dataObject.IsValid));
            columnValues.Add(Columns.Alerts.CreateColumnValue(dataObject.Alerts));
            columnValues.Add(Columns.IsManuallyDefined.CreateColumnValue(dataObject.IsManuallyDefined));
            return columnValues;
        }

        protected override void UpdateDataObjectFromDatabaseItem(UserMappingItem dataObject, SqlDataReader dbItem, Dictionary<string, int> dataReaderColumns)
        {
            // The key is read into NullableId, not Id.
            dataObject.NullableId = ReadColumnValue<int>(CommonColumns.Id, dbItem, dataReaderColumns);
            dataObject.ConnectionId = ReadColumnValue<int>(Columns.ConnectionId, dbItem, dataReaderColumns);
            dataObject.Title = ReadColumnValue<string>(CommonColumns.Title, dbItem, dataReaderColumns);
            dataObject.SourceId = ReadColumnValue<string>(Columns.SourceId, dbItem, dataReaderColumns);
            dataObject.AdAccount = ReadColumnValue<string>(Columns.AdAccount, dbItem, dataReaderColumns);
            dataObject.AdSid = ReadColumnValue<string>(Columns.AdSid, dbItem, dataReaderColumns);
            dataObject.IsActive = ReadColumnValue<bool>(Columns.IsActive, dbItem, dataReaderColumns);
            dataObject.IsValid = ReadColumnValue<bool>(Columns.IsValid, dbItem, dataReaderColumns);
            dataObject.IsManuallyDefined = ReadColumnValue<bool>(Columns.IsManuallyDefined, dbItem, dataReaderColumns);
            dataObject.ModifiedAt = ReadColumnValue<DateTime>(Columns.ModifiedAt, dbItem, dataReaderColumns);
            // IsUsed is filled from the reader even though the EF mapping ignores it.
            dataObject.IsUsed = ReadColumnValue<bool>(Columns.IsUsed, dbItem, dataReaderColumns);
        }

        protected override IEntityTypeConfiguration<UserMappingItem> CreateEntityMapping()
        {
            return new UserMappingsMap();
        }

        /// <summary>
        /// The caller supplies the column list and the raw filter text, and both go to the base
        /// method unchanged.
        /// </summary>
        public IEnumerable<UserMappingItem> GetUsersByFilter(List<string> columns,string  filter)
        {
            return GetSelectedColumnsByFilter(columns, filter);
        }

        /// <summary>
        /// With initialSecuritySync the items go to the insert procedure; otherwise they go to the
        /// merge procedure. The call below resolves to the private one-argument overload, because
        /// C# prefers a candidate that needs no default arguments, so it does not recurse.
        /// </summary>
        public Dictionary<string,int> MergeUsers(IEnumerable<UserMappingItem> userMappingItems, bool initialSecuritySync = false) {
            if (initialSecuritySync)
                return InsertUsers(userMappingItems);
            return MergeUsers(userMappingItems);
        }

        #region Private methods

        /// <summary>
        /// Each full chunk of 5000 goes to MergeUserMappings on one open connection and one reused
        /// command. For example, 12345 items make calls of 5000, 5000 and 2345, while exactly 10000
        /// make two calls and skip the remainder branch. Empty input makes no call and returns an
        /// empty dictionary. The input is enumerated three times (two counts and the loop), so a
        /// lazy sequence is evaluated each time.
        /// </summary>
        private Dictionary<string, int> MergeUsers(IEnumerable<UserMappingItem> userMappingItems)
        {
            _logger.Debug($"[{nameof(MergeUsers)}]Started. Items:{userMappingItems.Count()}");
            var sw = Stopwatch.StartNew();
            var usersMergeResult = new Dictionary<string, int>();
            using (var conn = new SqlConnection(_connectionString))
            {
                try
                {
                    conn.OpenWithRetry();
                    using (var cmd = new SqlCommand("MergeUserMappings", conn))
                    {
                        cmd.CommandType = CommandType.StoredProcedure;
                        var chunk = new List<UserMappingItem>();
                        foreach (var item in userMappingItems)
                        {
                            chunk.Add(item);
                            // The chunk is replaced after each call, so this holds only when it
                            // has reached exactly 5000 items.
                            if (chunk.Count % _mergeChunkSize == 0)
                            {
                                var sw2 = Stopwatch.StartNew();
                                cmd.Parameters.AddWithValue("@userMappings", CreateUserMappingTable(chunk));

                                using (var reader = cmd.ExecuteReader())
                                {
                                    while (reader.Read())
                                    {
                                        // Dictionary.Add throws if the same SourceId comes back
                                        // twice, within one chunk or across chunks. The catch
                                        // below logs that error and rethrows it.
                                        usersMergeResult.Add((string)reader["SourceId"], (int)reader["Id"]);
                                    }
                                    _logger.Debug($"[{nameof(MergeUsers)}]Batch of {chunk.Count} Completed. Elapsed: {sw2.Elapsed}");
                                    // The parameter is removed so the next chunk can add a fresh
                                    // @userMappings without a duplicate name.
                                    cmd.Parameters.RemoveAt("@userMappings");
                                    chunk = new List<UserMappingItem>();
                                }
                            }
                        }

                        if (chunk.Count > 0)
                        {
                            cmd.Parameters.AddWithValue("@userMappings", CreateUserMappingTable(chunk));
                            var sw2 = Stopwatch.StartNew();
                            using (var reader = cmd.ExecuteReader())
                            {
                                while (reader.Read())
                                {
                                    usersMergeResult.Add((string)reader["SourceId"], (int)reader["Id"]);
                                }
                            }
                            _logger.Debug($"[{nameof(MergeUsers)}]Batch of {chunk.Count} Completed. Elapsed:{sw2.Elapsed}");
                        }
                    }

                }
                catch (Exception ex)
                {
                    // The error is logged and rethrown unchanged, and the completion log below is
                    // skipped.
                    _logger.Error("[MergeUsers]", ex);
                    throw;
                }
            }
            _logger.Info($"[{nameof(MergeUsers)}] Completed. Items:{userMappingItems.Count()} Elapsed:{sw.Elapsed}");
            return usersMergeResult;
        }

        /// <summary>
        /// Has the same chunking, result collection and error handling as MergeUsers but calls
        /// InsertUserMappings. MergeUsers chooses it only for an initial security sync.
        /// </summary>
        private Dictionary<string, int> InsertUsers(IEnumerable<UserMappingItem> userMappingItems)
        {
            _logger.Debug($"[{nameof(InsertUsers)}]Started. Items:{userMappingItems.Count()}");
            var sw = Stopwatch.StartNew();
            var usersMergeResult = new Dictionary<string, int>();
            using (var conn = new SqlConnection(_connectionString))
            {
                try
                {
                    conn.OpenWithRetry();
                    using (var cmd = new SqlCommand("InsertUserMappings", conn))
                    {
                        cmd.CommandType = CommandType.StoredProcedure;
                        var chunk = new List<UserMappingItem>();
                        foreach (var item in userMappingItems)
                        {
                            chunk.Add(item);
                            if (chunk.Count % _mergeChunkSize == 0)
                            {
                                var sw2 = Stopwatch.StartNew();
                                cmd.Parameters.AddWithValue("@userMappings", CreateUserMappingTable(chunk));
                                using (var reader = cmd.ExecuteReader())
                                {
                                    while (reader.Read())
                                    {
                                        usersMergeResult.Add((string)reader["SourceId"], (int)reader["Id"]);
                                    }
                                    _logger.Debug($"[{nameof(InsertUsers)}]Batch of {chunk.Count} Completed. Elapsed: {sw2.Elapsed}");
                                    cmd.Parameters.RemoveAt("@userMappings");
                                    chunk = new List<UserMappingItem>();
                                }
                            }
                        }

                        if (chunk.Count > 0)
                        {
                            cmd.Parameters.AddWithValue("@userMappings", CreateUserMappingTable(chunk));
                            var sw2 = Stopwatch.StartNew();
                            using (var reader = cmd.ExecuteReader())
                            {
                                while (reader.Read())
                                {
                                    usersMergeResult.Add((string)reader["SourceId"], (int)reader["Id"]);
                                }
                            }
                            _logger.Debug($"[{nameof(InsertUsers)}]Batch of {chunk.Count} Completed. Elapsed:{sw2.Elapsed}");
                        }
                    }

                }
                catch (Exception ex)
                {
                    _logger.Error("[InsertUsers]", ex);
                    throw;
                }
            }
            _logger.Info($"[{nameof(InsertUsers)}]Completed. Items:{userMappingItems.Count()} Elapsed:{sw.Elapsed}");
            return usersMergeResult;
        }

        /// <summary>
        /// Rows are added by position, so the values in Rows.Add must keep the order of the columns
        /// declared here. ModifiedAt and IsManuallyDefined are not sent.
        /// </summary>
        private static DataTable CreateUserMappingTable(List<UserMappingItem> items)
        {
            var table = new DataTable();
            table.Columns.Add("ConnectionId", typeof(Int32));
            table.Columns.Add("Title", typeof(String));
            table.Columns.Add("SourceId", typeof(String));
            table.Columns.Add("AdAccount", typeof(String));
            table.Columns.Add("IsActive", typeof(int));
            table.Columns.Add("IsValid", typeof(int));
            table.Columns.Add("Alerts", typeof(String));
            table.Columns.Add("AdSid", typeof(String));
            table.Columns.Add("IsUsed", typeof(bool));

            foreach (var item in items)
            {
                table.Rows.Add(item.ConnectionId, item.Title, item.SourceId, item.AdAccount, item.IsActive, item.IsValid, item.Alerts, item.AdSid, item.IsUsed);
            }
            return table;
        }

        #endregion

        /// <summary>
        /// Copies the mappings of the original connection to the cloned one in a single stored
        /// procedure call on a newly opened connection. The affected-row count is not returned.
        /// </summary>
        public void CloneConnectionUserMappings(int originalContentSourceId, int clonedContentSourceId)
        {
            using (SqlConnection connection = new SqlConnection(_connectionString))
            {
             
                connection.OpenWithRetry();

                using (SqlCommand command = new SqlCommand()
                {
                    CommandText = "dbo.CopyUserMappingsToClonedConnection",
                    CommandType = CommandType.StoredProcedure,
                    Connection = connection
                })
                {
                    command.Parameters.Add(new SqlParameter("@originalId", originalContentSourceId));
                    command.Parameters.Add(new SqlParameter("@clonedId", clonedContentSourceId));
                    var rowsAffected = command.ExecuteNonQuery();
                }
            }
        }

        public IEnumerable<UserMappingItem> GetUserBySourceId(int connectionId, string sourceId)
        {
            // Selects by the pair of connection and SourceId rather than by the row Id.
            return GetByFilter(1, "WHERE ConnectionId = @connectionId AND SourceId = @sourceId",
                    new SqlParameter("@connectionId", connectionId),
                    new SqlParameter("@sourceId", sourceId));
            
        }
          
        /// <summary>
        /// Reads all of a connection's mappings one page at a time, ordered by SourceId and then Id
        /// so paging is stable. It stops when a page adds fewer than pageSize rows. For example,
        /// with pageSize 1000 and 2500 rows, the pages add 1000, 1000 and 500, so three queries
        /// run. With exactly 2000 rows, a third query returns 0 rows and ends the loop.
        /// </summary>
        public List<UserMappingItem> GetByConnectionIdPaged(int connectionId, int pageSize)
        {
            var mappingList = new List<UserMappingItem>();
            var offSet = 0;
            var lastSize = 0;
            while (true)
            {
                _logger.Debug("Get one page of user mapping - Started");
                var rspTimer = Stopwatch.StartNew();
                mappingList.AddRange(GetByFilter(
                    @"WHERE
                      ConnectionId = @ConnectionId
                     ORDER BY
                      SourceId,
                      Id
                     OFFSET @Offset ROWS
                     FETCH NEXT @Count ROWS ONLY",
                     new SqlParameter("@ConnectionId", connectionId),
                     new SqlParameter("@Offset", offSet),
                     new SqlParameter("@Count", pageSize)));
                _logger.Debug($"Get one page of user mapping - Finished ({rspTimer.ElapsedMilliseconds}ms)");

                // The rows this page added are the growth since the previous page.
                if (mappingList.Count - lastSize < pageSize)
                {
                    break;
                }
                lastSize = mappingList.Count;
                offSet += pageSize;
            }
            return mappingList;
        }
    }
}
