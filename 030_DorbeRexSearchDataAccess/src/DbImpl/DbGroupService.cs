/*
 * Stores and reads group mapping rows of the GroupMappings table for DbGroupService, on top of
 * DbQueryableDalServiceBase. Single rows and filtered lists go through the base class, using the
 * column lists built in CreateColumnValuesFromDataObject and read back in
 * UpdateDataObjectFromDatabaseItem. Bulk work calls stored procedures directly: static group
 * lookup, chunked merge or insert through a table-valued parameter, and cloning a connection's
 * mappings. Each of those methods opens its own SqlConnection from the inherited
 * _connectionString, and the only state they share is the static logger and the chunk size.
 * GroupMappingsMap gives the Entity Framework view of the same table.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;
using DorbeRex.Search.Logging;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace DorbeRex.Search.DataAccess.DbImpl
{
    /// <summary>
    /// The table name "GroupMappings" is passed to the base constructor; the column definitions
    /// below and CreateGroupMappingTable give this table's column names and types.
    /// </summary>
    internal class DbGroupService : DbQueryableDalServiceBase<GroupMappingItem>, IGroupMappingService
    {
        #region Data Access Object Columns

        /// <summary>
        /// Typed column definitions used in both directions: CreateColumnValuesFromDataObject
        /// builds write values from them, and UpdateDataObjectFromDatabaseItem reads row values
        /// through them. Id and Title come from CommonColumns instead.
        /// </summary>
        private static class Columns
        {
            public static readonly Column<int> ConnectionId = new Column<int>("ConnectionId", SqlDbType.Int);
            public static readonly Column<string> SourceId = new Column<string>("SourceId", SqlDbType.NVarChar);
            public static readonly Column<string> AdAccount = new Column<string>("AdAccount", SqlDbType.NVarChar);
            public static readonly Column<string> AdSid = new Column<string>("AdSid", SqlDbType.NVarChar);
            public static readonly Column<bool> IsActive = new Column<bool>("IsActive", SqlDbType.Bit);
            public static readonly Column<GroupMappingStatus> Status = new Column<GroupMappingStatus>("Status", SqlDbType.NVarChar);
            public static readonly Column<GroupMappingType> Type = new Column<GroupMappingType>("Type", SqlDbType.NVarChar);
            public static readonly Column<bool> IsSynchronized = new Column<bool>("IsSynchronized", SqlDbType.Bit);
            public static readonly Column<string> Alerts = new Column<string>("Alerts", SqlDbType.NVarChar);
            public static readonly Column<string> TargetDirectoryId = new Column<string>("TargetDirectoryId", SqlDbType.NVarChar);
            public static readonly Column<bool> IsManuallyDefined = new Column<bool>("IsManuallyDefined", SqlDbType.Bit);
            public static readonly Column<DateTime> ModifiedAt = new Column<DateTime>("ModifiedAt", SqlDbType.DateTime);
            public static readonly Column<bool> IsUsed = new Column<bool>("IsUsed", SqlDbType.Bit);
        }

        #endregion

        /// <summary>
        /// Shared by all instances; used for timing and error logs around the stored procedure
        /// calls.
        /// </summary>
        private static readonly ILogger _logger = LogManager.GetLogger(typeof(DbGroupService));
        /// <summary>
        /// Maximum number of rows sent in one table-valued parameter by both MergeGroups and
        /// InsertGroups.
        /// </summary>
        private const int _mergeChunkSize = 5000;

        public DbGroupService(string connectionString)
            : base(connectionString, "GroupMappings")
        {
        }

        public override GroupMappingItem Create()
        {
            return new GroupMappingItem();
        }

        /// <summary>
        /// A null name is sent as DBNull.Value, because a SqlParameter whose Value is null is
        /// treated as not supplied. FirstOrDefault yields null when no row matches.
        /// </summary>
        public GroupMappingItem GetByName(string name)
        {
            var filter = "WHERE Name = @name";
            return GetByFilter(filter, new SqlParameter("@name", (object)name ?? DBNull.Value)).FirstOrDefault();
        }

        /// <summary>
        /// The filter text is passed through unchanged, so the caller supplies the whole clause,
        /// including the WHERE keyword.
        /// </summary>
        public ICollection<GroupMappingItem> GetGroupsByFilter(string filter)
        {
            return GetByFilter(filter);
        }

        /// <summary>
        /// Returns the count reported by DeleteByFilter for rows of the given connection.
        /// </summary>
        public int DeleteByConnectionId(int connectionId)
        {
            return DeleteByFilter("WHERE ConnectionId = @connectionId",
                new SqlParameter("@connectionId", connectionId));
        }

        /// <summary>
        /// Only the listed columns are read, so properties for columns left out keep their default
        /// values on the returned items.
        /// </summary>
        public ICollection<GroupMappingItem> GetGroupsByFilter(List<string> columns, string filter)
        {
            return GetSelectedColumnsByFilter(columns, filter);
        }

        /// <summary>
        /// The id is inserted into the SQL text as a quoted literal, so for masterId 12 the clause
        /// reads ConnectionId ='12' and SQL Server converts it for the int comparison. All matches
        /// come back from a single GetByFilter call.
        /// </summary>
        public ICollection<GroupMappingItem> GetValidGroupsByMasteridWithPagination(int masterId)
        {
            var filter = $"WHERE Status = 'Valid' AND ConnectionId ='{masterId.ToString()}'";
            return GetByFilter(filter);
        }

        /// <summary>
        /// Same form as the Valid lookup, but selects rows whose IsActive bit is 0.
        /// </summary>
        public ICollection<GroupMappingItem> GetInactiveGroupsByMasteridWithPagination(int masterId)
        {
            var filter = $"WHERE IsActive = 0 AND ConnectionId ='{masterId.ToString()}'";
            return GetByFilter(filter);
        }

        /// <summary>
        /// Starts from the base class values and adds this table's columns; each value is created
        /// through its Column definition, so the SqlDbType comes from Columns.
        /// </summary>
        protected override List<ColumnValueBase> CreateColumnValuesFromDataObject(GroupMappingItem dataObject)
        {
            var columnValues = base.CreateColumnValuesFromDataObject(dataObject);
            columnValues.Add(Columns.ConnectionId.CreateColumnValue(dataObject.ConnectionId));
            columnValues.Add(CommonColumns.Title.CreateColumnValue(dataObject.Title));
            columnValues.Add(Columns.SourceId.CreateColumnValue(dataObject.SourceId));
            columnValues.Add(Columns.AdAccount.CreateColumnValue(dataObject.AdAccount));
            columnValues.Add(Columns.AdSid.CreateColumnValue(dataObject.ADSid));
            columnValues.Add(Columns.Type.CreateColumnValue(dataObject.Type));
            columnValues.Add(Columns.IsActive.CreateColumnValue(dataObject.IsActive));
            columnValues.Add(Columns.IsSynchronized.CreateColumnValue(dataObject.IsSynchronized));
            columnValues.Add(Columns.Status.CreateColumnValue(dataObject.Status));
            columnValues.Add(Columns.Alerts.CreateColumnValue(dataObject.Alerts));
            // TargetDirectoryId is filled from ADSid, so the AdSid and TargetDirectoryId columns
            // receive the same value.
            columnValues.Add(Columns.TargetDirectoryId.CreateColumnValue(dataObject.ADSid));
            columnValues.Add(Columns.IsManuallyDefined.CreateColumnValue(dataObject.IsManuallyDefined));
            columnValues.Add(Columns.IsUsed.CreateColumnValue(dataObject.IsUsed));
            return columnValues;
        }

        /// <summary>
        /// dataReaderColumns is handed to every ReadColumnValue call along with the reader, so each
        /// property is filled from its named column.
        /// </summary>
        protected override void UpdateDataObjectFromDatabaseItem(GroupMappingItem dataObject, SqlDataReader dbItem,
            Dictionary<string, int> dataReaderColumns)
        {
            // The Id is read into NullableId; GroupMappingsMap marks NullableId as ignored, so
            // this is the path that sets it.
            dataObject.NullableId = ReadColumnValue(CommonColumns.Id, dbItem, dataReaderColumns);
            dataObject.ConnectionId = ReadColumnValue(Columns.ConnectionId, dbItem, dataReaderColumns);
            dataObject.Title = ReadColumnValue(CommonColumns.Title, dbItem, dataReaderColumns);
            dataObject.SourceId = ReadColumnValue(Columns.SourceId, dbItem, dataReaderColumns);
            dataObject.AdAccount = ReadColumnValue(Columns.AdAccount, dbItem, dataReaderColumns);
            dataObject.ADSid = ReadColumnValue(Columns.AdSid, dbItem, dataReaderColumns);
            dataObject.Type = ReadColumnValue(Columns.Type, dbItem, dataReaderColumns);
            dataObject.IsActive = ReadColumnValue(Columns.IsActive, dbItem, dataReaderColumns);
            dataObject.IsSynchronized = ReadColumnValue(Columns.IsSynchronized, dbItem, dataReaderColumns);
            dataObject.Status = ReadColumnValue(Columns.Status, dbItem, dataReaderColumns);
            dataObject.Alerts = ReadColumnValue(Columns.Alerts, dbItem, dataReaderColumns);
            // This second assignment replaces the ADSid read from AdSid two lines up, so ADSid
            // ends up holding the TargetDirectoryId column value.
            dataObject.ADSid = ReadColumnValue(Columns.TargetDirectoryId, dbItem, dataReaderColumns);
            dataObject.ModifiedAt = ReadColumnValue(Columns.ModifiedAt, dbItem, dataReaderColumns);
            dataObject.IsManuallyDefined = ReadColumnValue(Columns.IsManuallyDefined, dbItem, dataReaderColumns);
            dataObject.IsUsed = ReadColumnValue(Columns.IsUsed, dbItem, dataReaderColumns);
        }

        /// <summary>
        /// Supplies the Entity Framework configuration defined in GroupMappingsMap below.
        /// </summary>
        protected override IEntityTypeConfiguration<GroupMappingItem> CreateEntityMapping()
        {
            return new GroupMappingsMap();
        }

        /// <summary>
        /// Runs RetrieveStaticGroupsByTargetDirectory and turns each result row into a
        /// UserGroupItem. Errors are logged and rethrown, and the elapsed time is logged either
        /// way.
        /// </summary>
        public ICollection<UserGroupItem> GetStaticGroups(HashSet<string> targetDirectoryIds,
            IEnumerable<int> connectionIds = null)
        {
            var userGroupItems = new List<UserGroupItem>();

            // The target ids become a one-column table sent as a table-valued parameter; the
            // HashSet already removes duplicate ids.
            var targetDataTable = new DataTable();
            targetDataTable.Columns.Add("sid", typeof(string));
            foreach (var targetDirectoryId in targetDirectoryIds)
                targetDataTable.Rows.Add(targetDirectoryId);

            var connectionDataTable = new DataTable();
            // The connection table only gets its column and rows when ids were given; otherwise it
            // stays empty and is never sent.
            if (connectionIds != null && connectionIds.Any())
            {
                _logger.Debug(
                    $"GetStaticGroups: Original connectionIds before Distinct: {string.Join(", ", connectionIds)}");
                connectionDataTable.Columns.Add("Value", typeof(int));
                // Distinct drops repeated ids before they reach the table, so for ids 3, 3, 7 only
                // 3 and 7 are sent.
                var distinctConnectionIds = connectionIds.Distinct();
                foreach (var connectionId in distinctConnectionIds)
                    connectionDataTable.Rows.Add(connectionId);
            }

            _logger.Debug($"GetStaticGroups Starting");

            var stopwatch = Stopwatch.StartNew();
            using (var sqlConnection = new SqlConnection(_connectionString))
            {
                try
                {
                    sqlConnection.OpenWithRetry();
                    using (var sqlCommand = new SqlCommand("RetrieveStaticGroupsByTargetDirectory", sqlConnection))
                    {
                        sqlCommand.CommandType = CommandType.StoredProcedure;
                        // @applyUsage is always sent as false from this method.
                        sqlCommand.Parameters.AddWithValue("@applyUsage", false);
                        sqlCommand.Parameters.AddWithValue("@targetIds", targetDataTable);
                        // When no connection ids are given, @connectionIds is left out of the call
                        // entirely rather than sent as an empty table.
                        if (connectionIds != null && connectionIds.Any())
                        {
                            sqlCommand.Parameters.AddWithValue("@connectionIds", connectionDataTable);
                        }

                        using (var dataReader = sqlCommand.ExecuteReader())
                        {
                            while (dataReader.Read())
                            {
                                // The int casts expect ConnectionId and GroupId to be non-null in
                                // every row. GroupLevels goes through DbHelper.MyToString and is
                                // then trimmed of surrounding whitespace.
                                userGroupItems.Add(new UserGroupItem
                                {
                                    ConnectionId = (int)dataReader["ConnectionId"],
                                    GroupId = (int)dataReader["GroupId"],
                                    GroupLevels = DbHelper.MyToString(dataReader["GroupLevels"]).Trim()
                                });
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    // The error is logged under the method name and rethrown unchanged, so callers
                    // still see the original exception.
                    _logger.Error(nameof(GetStaticGroups), e);
                    throw;
                }
                finally
                {
                    // Runs on success and on failure, so the elapsed time is logged even when the
                    // call throws.
                    _logger.Debug($"{nameof(GetStaticGroups)} Completed. Elapsed: {stopwatch.ElapsedMilliseconds}ms");
                }
            }

            return userGroupItems;
        }

        /// <summary>
        /// Merges a collection of group mapping items.
        /// </summary>
        /// <param name="groupMappingItems">The group mapping items to be merged.</param>
        /// <param name="initialSecuritySync">Perform an insert, no need to merge</param>
        /// <returns>A dictionary that maps the source ID to the corresponding database ID.</returns>
        public Dictionary<string, int> MergeGroups(IEnumerable<GroupMappingItem> groupMappingItems,
            bool initialSecuritySync = false)
        {
            // With initialSecuritySync set, rows go to InsertGroupMappings; otherwise they go to
            // MergeGroupMappings. Both return the map from SourceId to database Id.
            if (initialSecuritySync)
                return InsertGroups(groupMappingItems);
            else
                return MergeGroups(groupMappingItems);
        }

        /// <summary>
        /// Streams the items to MergeGroupMappings in chunks of _mergeChunkSize, all over one
        /// connection and one command, and collects the SourceId and Id pairs that each call
        /// returns.
        /// </summary>
        private Dictionary<string, int> MergeGroups(IEnumerable<GroupMappingItem> groupMappingItems)
        {
            // Count() enumerates the sequence; the foreach and the final log enumerate it again.
            _logger.Debug($"[{nameof(MergeGroups)}]Started. Items:{groupMappingItems.Count()}");
            var stopwatch = Stopwatch.StartNew();
            var groupMappingIdBySourceId = new Dictionary<string, int>();
            using (var connection = new SqlConnection(_connectionString))
            {
                try
                {
                    connection.OpenWithRetry();
                    using (var command = new SqlCommand("MergeGroupMappings", connection))
                    {
                        command.CommandType = CommandType.StoredProcedure;
                        // Accumulates items until a full chunk is reached; any remainder is sent
                        // after the loop.
                        var batch = new List<GroupMappingItem>();
                        foreach (var item in groupMappingItems)
                        {
                            batch.Add(item);
                            // Fires each time the batch reaches 5000 items, because the batch is
                            // replaced with an empty list after each send. For 12,345 items, two
                            // full chunks of 5000 go out here and the remaining 2,345 go out after
                            // the loop.
                            if (batch.Count % _mergeChunkSize == 0)
                            {
                                var batchStopwatch = Stopwatch.StartNew();
                                // Each chunk becomes its own DataTable, built fresh by
                                // CreateGroupMappingTable.
                                command.Parameters.AddWithValue("@groupMappings", CreateGroupMappingTable(batch));
                                using (var dataReader = command.ExecuteReader())
                                {
                                    while (dataReader.Read())
                                    {
                                        // Dictionary.Add throws if a SourceId comes back twice,
                                        // including across chunks; the catch below logs that and
                                        // rethrows it.
                                        groupMappingIdBySourceId.Add((string)dataReader["SourceId"],
                                            (int)dataReader["Id"]);
                                    }

                                    _logger.Debug(
                                        $"[{nameof(MergeGroups)}]Batch of {batch.Count} Completed. Elapsed:{batchStopwatch.Elapsed}");
                                    // The parameter must be removed before the next chunk, because
                                    // AddWithValue with the same name would otherwise add a second
                                    // @groupMappings to the reused command.
                                    command.Parameters.RemoveAt("@groupMappings");
                                    batch = new List<GroupMappingItem>();
                                }
                            }
                        }

                        // Sends the remainder. When the item count is an exact multiple of 5000,
                        // or the input is empty, the batch is empty here and no further call is
                        // made.
                        if (batch.Count > 0)
                        {
                            command.Parameters.AddWithValue("@groupMappings", CreateGroupMappingTable(batch));
                            var batchStopwatch = Stopwatch.StartNew();
                            using (var dataReader = command.ExecuteReader())
                            {
                                while (dataReader.Read())
                                {
                                    groupMappingIdBySourceId.Add((string)dataReader["SourceId"],
                                        (int)dataReader["Id"]);
                                }
                            }

                            _logger.Debug(
                                $"[{nameof(MergeGroups)}]Batch of {batch.Count} Completed. Elapsed:{batchStopwatch.Elapsed}");
                        }
                    }
                }
                catch (Exception e)
                {
                    _logger.Error($"[{nameof(MergeGroups)}]", e);
                    throw;
                }
            }

            _logger.Info($"[{nameof(MergeGroups)}]Completed. Items:{groupMappingItems.Count()} Elapsed:{stopwatch.Elapsed}");
            return groupMappingIdBySourceId;
        }

        /// <summary>
        /// Same chunked flow as the private MergeGroups, but it calls InsertGroupMappings, which
        /// the public MergeGroups picks when initialSecuritySync is set.
        /// </summary>
        private Dictionary<string, int> InsertGroups(IEnumerable<GroupMappingItem> groupMappingItems)
        {
            _logger.Debug($"[{nameof(InsertGroups)}]Started. Items:{groupMappingItems.Count()}");
            var stopwatch = Stopwatch.StartNew();
            var groupMappingIdBySourceId = new Dictionary<string, int>();
            using (var connection = new SqlConnection(_connectionString))
            {
                try
                {
                    connection.OpenWithRetry();
                    using (var command = new SqlCommand("InsertGroupMappings", connection))
                    {
                        command.CommandType = CommandType.StoredProcedure;
                        var batch = new List<GroupMappingItem>();
                        foreach (var item in groupMappingItems)
                        {
                            batch.Add(item);
                            // Uses the same 5000 chunk size and resets as the merge path. For
                            // 5,000 items exactly, one chunk goes out here and the tail block
                            // below is skipped.
                            if (batch.Count % _mergeChunkSize == 0)
                            {
                                var batchStopwatch = Stopwatch.StartNew();
                                command.Parameters.AddWithValue("@groupMappings", CreateGroupMappingTable(batch));
                                using (var dataReader = command.ExecuteReader())
                                {
                                    while (dataReader.Read())
                                    {
                                        groupMappingIdBySourceId.Add((string)dataReader["SourceId"],
                                            (int)dataReader["Id"]);
                                    }

                                    _logger.Debug(
                                        $"[{nameof(InsertGroups)}]Batch of {batch.Count} Completed. Elapsed:{batchStopwatch.Elapsed}");
                                    command.Parameters.RemoveAt("@groupMappings");
                                    batch = new List<GroupMappingItem>();
                                }
                            }
                        }

                        if (batch.Count > 0)
                        {
                            command.Parameters.AddWithValue("@groupMappings", CreateGroupMappingTable(batch));
                            var batchStopwatch = Stopwatch.StartNew();
                            using (var dataReader = command.ExecuteReader())
                            {
                                while (dataReader.Read())
                                {
                                    // Duplicate SourceIds in the returned rows make Add throw,
                                    // which is then logged and rethrown.
                                    groupMappingIdBySourceId.Add((string)dataReader["SourceId"],
                                        (int)dataReader["Id"]);
                                }
                            }

                            _logger.Debug(
                                $"[{nameof(InsertGroups)}]Batch of {batch.Count} Completed. Elapsed:{batchStopwatch.Elapsed}");
                        }
                    }
                }
                catch (Exception e)
                {
                    _logger.Error($"[{nameof(InsertGroups)}]", e);
                    throw;
                }
            }

            _logger.Info($"[{nameof(InsertGroups)}]Completed. Items:{groupMappingItems.Count()} Elapsed:{stopwatch.Elapsed}");
            return groupMappingIdBySourceId;
        }

        /// <summary>
        /// Builds the table-valued parameter rows. Values are passed to Rows.Add in the same order
        /// as the columns are declared here, and SqlClient maps table-valued parameter columns by
        /// position, so any change to the column order must be mirrored in the Rows.Add call.
        /// </summary>
        private static DataTable CreateGroupMappingTable(List<GroupMappingItem> items)
        {
            var table = new DataTable();
            table.Columns.Add("ConnectionId", typeof(int));
            table.Columns.Add("Title", typeof(string));
            table.Columns.Add("SourceId", typeof(string));
            table.Columns.Add("AdAccount", typeof(string));
            table.Columns.Add("Type", typeof(string));
            // IsActive, IsSynchronized and IsUsed are bools on the item but int columns here, so
            // DataTable stores true as 1 and false as 0.
            table.Columns.Add("IsActive", typeof(int));
            table.Columns.Add("Status", typeof(string));
            table.Columns.Add("Alerts", typeof(string));
            table.Columns.Add("IsSynchronized", typeof(int));
            table.Columns.Add("AdSid", typeof(string));
            table.Columns.Add("TargetDirectoryId", typeof(string));
            table.Columns.Add("IsUsed", typeof(int));
            foreach (var item in items)
            {
                // AdSid is passed unchanged and may be null, but TargetDirectoryId gets an empty
                // string whenever ADSid is null or empty.
                table.Rows.Add(item.ConnectionId, item.Title, item.SourceId, item.AdAccount, item.Type,
                    item.IsActive, item.Status, item.Alerts, item.IsSynchronized, item.ADSid,
                    string.IsNullOrEmpty(item.ADSid) ? "" : item.ADSid, item.IsUsed);
            }

            return table;
        }

        /// <summary>
        /// Calls dbo.CopyGroupMappingsToClonedConnection with the two connection ids. There is no
        /// catch here, so any failure reaches the caller without being logged.
        /// </summary>
        public void CloneConnectionGroupMappings(int originalContentSourceId, int clonedContentSourceId)
        {
            using (var connection = new SqlConnection(_connectionString))
            {
                connection.OpenWithRetry();

                using (var command = new SqlCommand
                       {
                           CommandText = @"dbo.CopyGroupMappingsToClonedConnection",
                           CommandType = CommandType.StoredProcedure,
                           Connection = connection
                       })
                {
                    command.Parameters.Add(new SqlParameter(@"@originalId", originalContentSourceId));
                    command.Parameters.Add(new SqlParameter(@"@clonedId", clonedContentSourceId));

                    var rowAffected = command.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Matches on both connection and source id, so the same SourceId under another connection
        /// is not returned.
        /// </summary>
        public IEnumerable<GroupMappingItem> GetGroupBySourceId(int connectionId, string sourceId)
        {
            var filter = "WHERE ConnectionId = @connectionId AND SourceId = @sourceId";
            // Both values are sent as SqlParameters rather than placed in the SQL text.
            return GetByFilter(1, filter,
                new SqlParameter("@connectionId", connectionId),
                new SqlParameter("@sourceId", sourceId));
        }

        /// <summary>
        ///     Gets all group mappings of a connection, reading them from the database one page at a time.
        /// </summary>
        /// <param name="connectionId">The connection whose group mappings are read.</param>
        /// <param name="pageSize">The number of rows read per page.</param>
        /// <returns>All group mappings of the connection.</returns>
        public List<GroupMappingItem> GetByConnectionIdPaged(int connectionId, int pageSize)
        {
            // Keeps requesting pages until a page comes back short. ORDER BY SourceId, Id gives a
            // fixed order, so OFFSET pages neither skip nor repeat rows while the table is
            // unchanged.
            var tResult = new List<GroupMappingItem>();
            var offset = 0;
            // lastCount holds the total before the current page, so tResult.Count - lastCount is
            // the size of the page just read.
            var lastCount = 0;

            while (true)
            {
                _logger.Debug("Get one page of group mapping - Started");
                var stopWatch = Stopwatch.StartNew();
                // Each page is read through GetByFilter with OFFSET and FETCH as parameters and is
                // appended to the running list.
                tResult.AddRange(GetByFilter(
                    $@"WHERE
                      ConnectionId = @ConnectionId
                     ORDER BY
                      SourceId,
                      Id
                     OFFSET @Offset ROWS
                     FETCH NEXT @Count ROWS ONLY",
                    new SqlParameter("@ConnectionId", connectionId),
                    new SqlParameter("@Offset", offset),
                    new SqlParameter("@Count", pageSize)));
                _logger.Debug($"Get one page of group mapping - Finished ({stopWatch.ElapsedMilliseconds}ms)");

                // No more records in the result set, so exit!
                if (tResult.Count - lastCount < pageSize)
                {
                    // With pageSize 100 and 250 rows, pages of 100, 100 and 50 are read, and the
                    // 50-row page ends the loop. With exactly 200 rows, a third, empty page is
                    // needed before the loop stops.
                    break;
                }

                // The offset advances by one full page only after a full page was read.
                lastCount = tResult.Count;
                offset += pageSize;
            }

            return tResult;
        }

        #region Configuration

        /// <summary>
        /// Entity Framework model for GroupMappings. Type and Status are mapped through their
        /// string properties, and the enum properties and other in-memory flags are ignored.
        /// </summary>
        private class GroupMappingsMap : IEntityTypeConfiguration<GroupMappingItem>
        {
            public void Configure(EntityTypeBuilder<GroupMappingItem> builder)
            {
                builder.ToTable("GroupMappings");
                builder.HasKey(x => x.Id);
                builder.Property(x => x.Id).HasColumnName("Id");

                builder.Property(x => x.ConnectionId).HasColumnName("ConnectionId");
                builder.Property(x => x.Title).HasColumnName("Title");
                builder.Property(x => x.CreatedAt).HasColumnName("CreatedAt");
                builder.Property(x => x.ModifiedAt).HasColumnName("ModifiedAt");
                builder.Property(x => x.SourceId).HasColumnName("SourceId");
                // TypeString and StatusString carry the Type and Status columns, while the enum
                // properties Type and Status are excluded below.
                builder.Property(x => x.TypeString).HasColumnName("Type");
                builder.Property(x => x.StatusString).HasColumnName("Status");
                builder.Property(x => x.AdAccount).HasColumnName("AdAccount");
                builder.Property(x => x.ADSid).HasColumnName("AdSid");
                builder.Property(x => x.Alerts).HasColumnName("Alerts");
                builder.Property(x => x.IsActive).HasColumnName("IsActive");

                // Ignored properties are left out of the Entity Framework model, so they have no
                // column in this mapping.
                builder.Ignore(x => x.IsGroupProcessed);
                builder.Ignore(x => x.IsManuallyDefined);
                builder.Ignore(x => x.IsModified);
                builder.Ignore(x => x.NullableId);
                builder.Ignore(x => x.ADLocation);
                builder.Ignore(x => x.Status);
                builder.Ignore(x => x.Type);
                builder.Ignore(x => x.IsUsed);
                builder.Ignore(x => x.SecuritySyncProcessed);
                builder.Ignore(x => x.IsInitialLoad);
            }
        }

        #endregion
    }
}
