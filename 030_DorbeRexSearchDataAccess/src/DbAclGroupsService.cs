/*
 * Reads and writes the AclGroups table in SQL Server and finds items whose ACL group membership
 * has changed. The base class receives the table name, an EF Core mapping and the converters
 * between reader rows, column values and AclGroupsItem. The query and delete methods open their
 * own SqlConnection on _connectionString and run hand-written SQL. For change detection, a table
 * from CreateGroupsAnsUsersHashesTable filled with current group and member hash pairs goes into
 * GetItemsWithChangedMembers. Its result has the change-log shape that
 * MergeItemsToPermanentChangeLogBatched sends to the MergePermanentChangeLog procedure.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using DorbeRex.Search.Logging;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using DorbeRex.Search.DataAccess.DbImpl;

namespace DorbeRex.Search.DataAccess
{
    public class DbAclGroupsService : DbQueryableDalServiceBase<AclGroupsItem>, IAclGroupsService
    {
        private static readonly ILogger _logger = LogManager.GetLogger(typeof (DbAclGroupsService));

        /// <summary>
        /// The table name given here is the one CreateUpdateCommand puts into its UPDATE statement.
        /// </summary>
        public DbAclGroupsService(string connectionString)
            : base(connectionString, "AclGroups") { }

        public override AclGroupsItem Create() => new AclGroupsItem();

        protected override IEntityTypeConfiguration<AclGroupsItem> CreateEntityMapping() => new AclGroupsMap();

        private class AclGroupsMap : IEntityTypeConfiguration<AclGroupsItem>
        {
            public void Configure(Microsoft.EntityFrameworkCore.Metadata.Builders.EntityTypeBuilder<AclGroupsItem> builder)
            {
                // EF Core maps the entity to AclGroups keyed by Id; NullableId is ignored, so it
                // gets no column of its own.
                builder.ToTable("AclGroups");
                builder.HasKey(x => x.Id);
                builder.Ignore(x => x.NullableId);
            }
        }

        protected override void UpdateDataObjectFromDatabaseItem(AclGroupsItem dataObject, SqlDataReader dbItem, Dictionary<string, int> dataReaderColumns)
        {
            // The Id column is read into NullableId rather than Id; the other four columns map one
            // to one.
            dataObject.NullableId = ReadColumnValue(CommonColumns.Id, dbItem, dataReaderColumns);
            dataObject.ContentId = ReadColumnValue(Columns.ContentId, dbItem, dataReaderColumns);
            dataObject.Groups = ReadColumnValue(Columns.Groups, dbItem, dataReaderColumns);
            dataObject.GroupsHash = ReadColumnValue(Columns.GroupsHash, dbItem, dataReaderColumns);
            dataObject.MembersHash = ReadColumnValue(Columns.MembersHash, dbItem, dataReaderColumns);
        }

        protected override List<ColumnValueBase> CreateColumnValuesFromDataObject(AclGroupsItem dataObject)
        {
            // Starts from the base class's column values and appends the four table columns. These
            // names must match AclGroups, because they become the SET list and parameter names in
            // CreateUpdateCommand.
            var columnValues = base.CreateColumnValuesFromDataObject(dataObject);

            columnValues.Add(Columns.ContentId.CreateColumnValue(dataObject.ContentId));
            columnValues.Add(Columns.Groups.CreateColumnValue(dataObject.Groups));
            columnValues.Add(Columns.GroupsHash.CreateColumnValue(dataObject.GroupsHash));
            columnValues.Add(Columns.MembersHash.CreateColumnValue(dataObject.MembersHash));

            return columnValues;
        }

        private static class Columns
        {
            public static readonly Column<int> ContentId = new Column<int>("ContentId", SqlDbType.Int);
            public static readonly Column<string> Groups = new Column<string>("Groups", SqlDbType.NVarChar);
            public static readonly Column<int> GroupsHash = new Column<int>("GroupsHash", SqlDbType.Int);
            public static readonly Column<int> MembersHash = new Column<int>("MembersHash", SqlDbType.Int);
        }

        public List<AclGroupsItem> GetAclGroupsByContentIds(IEnumerable<int> contentIds)
        {
            List<AclGroupsItem> result = new List<AclGroupsItem>();

            // Null or empty input returns an empty list without opening a connection.
            if (contentIds == null || !contentIds.Any())
                return result;

            // Materialized once, so the parameter names and values below use the same indices.
            var idsList = contentIds.ToList();

            using (var connection = new SqlConnection(_connectionString))
            {
                // One parameter per id keeps values out of the SQL text: ids [7, 9, 7] give
                // "@ContentId0,@ContentId1,@ContentId2". Duplicates are sent as given, but each
                // matching row is returned once. SQL Server accepts at most 2100 parameters per
                // command, which bounds the list length.
                var parameters = string.Join(",", idsList.Select((id, index) => $"@ContentId{index}"));
                var query = $"SELECT ContentId, Groups, GroupsHash, MembersHash FROM AclGroups WHERE ContentId IN ({parameters})";

                var command = new SqlCommand(query, connection);
                
                for (int i = 0; i < idsList.Count; i++)
                {
                    command.Parameters.AddWithValue($"@ContentId{i}", idsList[i]);
                }
                
                connection.Open();

                var reader = command.ExecuteReader();

                while (reader.Read())
                {
                    // Id is not read, so returned items keep the default Id. Convert.ToInt32
                    // throws on a NULL hash column, while a NULL Groups becomes an empty string
                    // through DBNull.ToString.
                    var item = new AclGroupsItem
                    {
                        ContentId =  Convert.ToInt32(reader["ContentId"]),
                        Groups = reader["Groups"].ToString(),
                        GroupsHash = Convert.ToInt32(reader["GroupsHash"]),
                        MembersHash = Convert.ToInt32(reader["MembersHash"])
                    };

                    result.Add(item);
                }

                reader.Close();
            }

            return result;
        }

        public AclGroupsItem FindAclGroupsByGroupsHash(int groupsHash, int contentId)
        {
            // Returns one row matching both the hash and the content id, or null when none
            // matches; with several matches, the query does not fix which one comes back.
            var sql = "SELECT TOP 1 Id, ContentId, Groups, GroupsHash, MembersHash FROM AclGroups WHERE GroupsHash = @GroupsHash AND ContentId = @ContentId";

            using (var connection = new SqlConnection(_connectionString))
            {
                using (var command = new SqlCommand(sql, connection))
                {
                    command.Parameters.AddWithValue("@GroupsHash", groupsHash);
                    command.Parameters.AddWithValue("@ContentId", contentId);

                    connection.Open();

                    using (var reader = command.ExecuteReader())
                    {
                        if (reader.Read())
                            return new AclGroupsItem
                            {
                                Id = Convert.ToInt32(reader["Id"]),
                                ContentId = Convert.ToInt32(reader["ContentId"]),
                                Groups = reader["Groups"].ToString(),
                                GroupsHash = Convert.ToInt32(reader["GroupsHash"]),
                                MembersHash = Convert.ToInt32(reader["MembersHash"])
                            };
                    }
                }
            }

            return null;
        }

        public DataTable CreateGroupsAnsUsersHashesTable(string tableName)
        {
            // The shape must match the GroupsAnsUsersHashes table type that
            // GetItemsWithChangedMembers passes to SQL Server. The composite key makes Rows.Add
            // throw a ConstraintException when the same GroupsHash and MembersHash pair is added
            // twice.
            var table = new DataTable(tableName);

            table.Columns.Add("GroupsHash", typeof(int));
            table.Columns.Add("MembersHash", typeof(int));

            table.PrimaryKey = new DataColumn[]
            {
                table.Columns["GroupsHash"],
                table.Columns["MembersHash"]
            };

            return table;
        }

        public DataTable CreatePermanentChangeLogTable(string tableName)
        {
            // Column names and order mirror PermanentChangeLogTableType, which both the change
            // query result and the merge procedure use. The key on contentId and uniqueHash
            // rejects a second row for the same item; errorCount is kept as text.
            var table = new DataTable(tableName);

            table.Columns.Add("contentId", typeof(int));
            table.Columns.Add("uniqueHash", typeof(string));
            table.Columns.Add("itemid", typeof(string));
            table.Columns.Add("itemsubid", typeof(string));
            table.Columns.Add("folderid", typeof(string));
            table.Columns.Add("foldersubid", typeof(string));
            table.Columns.Add("error", typeof(string));
            table.Columns.Add("errorCount", typeof(string));

            table.PrimaryKey = new DataColumn[]
            {
                table.Columns["contentId"],
                table.Columns["uniqueHash"]
            };

            return table;
        }

        public DataTable GetItemsWithChangedMembers(int connectionId, DataTable groupsAnsUsersHashes)
        {
            // Create the same structure as PermanentChangeLog
            var permanentChangeLog = CreatePermanentChangeLogTable("PermanentChangeLogTableType");

            using (var conn = new SqlConnection(_connectionString))
            {
                conn.Open();

                using (var cmd = new SqlCommand())
                {
                    cmd.Connection = conn;
                    // Selects items whose GroupsHash appears in the input but whose MembersHash
                    // differs from that pair's, limited to this connection's content sources and
                    // ordered by item Id. Example: the input pair (5, 10) selects an item with
                    // hashes (5, 8) but not one with (5, 10). Two input pairs that share
                    // GroupsHash 5 can select the same item twice, and the second Rows.Add then
                    // fails on the table key. NOLOCK reads without shared locks, so uncommitted
                    // rows can be included.
                    cmd.CommandText = @"
                SELECT I.contentId, I.uniqueHash, I.itemid, I.itemsubid, I.folderid, I.foldersubid
                FROM items I WITH (NOLOCK)
                INNER JOIN @groupsAnsUsersHashes H
                    ON I.GroupsHash = H.GroupsHash
                WHERE
                    I.MembersHash != H.MembersHash
                    AND I.contentId IN (
                        SELECT Id FROM ContentSources WHERE ConnectionId = @connectionId
                    )
                ORDER BY I.Id";

                    var groupsAnsUsersHashesParameter = new SqlParameter("@groupsAnsUsersHashes", SqlDbType.Structured)
                    {
                        TypeName = "GroupsAnsUsersHashes",
                        Value = groupsAnsUsersHashes
                    };

                    cmd.Parameters.Add(groupsAnsUsersHashesParameter);
                    cmd.Parameters.AddWithValue("@connectionId", connectionId);

                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            var row = permanentChangeLog.NewRow();
                            row["contentId"] = reader["contentId"];
                            row["uniqueHash"] = reader["uniqueHash"];
                            row["itemid"] = reader["itemid"];
                            row["itemsubid"] = reader["itemsubid"];
                            row["folderid"] = reader["folderid"];
                            row["foldersubid"] = reader["foldersubid"];
                            // New change-log rows start with empty error text and an error count
                            // of "0".
                            row["error"] = "";
                            row["errorCount"] = "0";

                            permanentChangeLog.Rows.Add(row);
                        }
                    }
                }
            }

            Console.WriteLine($"GetItemsWithChangedMembers returned {permanentChangeLog.Rows.Count} items");
            return permanentChangeLog;
        }

        /// <summary>
        /// Sends the rows to MergePermanentChangeLog in slices of batchSize over one open
        /// connection. Example: 2500 rows with the default of 1000 give slices 0–999, 1000–1999 and
        /// 2000–2499, three procedure calls, and a return of 2500. The count is rows sent, not rows
        /// the procedure changed. No transaction spans the calls, so a failure partway leaves
        /// earlier batches applied.
        /// </summary>
        public int MergeItemsToPermanentChangeLogBatched(DataTable itemsToProcess, int batchSize = 1000)
        {
            int totalProcessed = 0;
            int totalItems = itemsToProcess.Rows.Count;

            // An empty table returns 0 without opening a connection.
            if (totalItems == 0)
                return 0;

            using (var conn = new SqlConnection(_connectionString))
            {
                conn.Open();

                // Process items in batches to avoid overwhelming SQL Server
                for (int i = 0; i < totalItems; i += batchSize)
                {
                    // Each slice gets a new table with the change-log schema. Rows are copied
                    // value by value because a DataRow can belong to only one DataTable.
                    var batchTable = CreatePermanentChangeLogTable("BatchTable");
                    int endIndex = Math.Min(i + batchSize, totalItems);

                    // Copy rows to batch
                    for (int j = i; j < endIndex; j++)
                    {
                        var sourceRow = itemsToProcess.Rows[j];
                        var targetRow = batchTable.NewRow();
                        targetRow["contentId"] = sourceRow["contentId"];
                        targetRow["uniqueHash"] = sourceRow["uniqueHash"];
                        targetRow["itemid"] = sourceRow["itemid"];
                        targetRow["itemsubid"] = sourceRow["itemsubid"];
                        targetRow["folderid"] = sourceRow["folderid"];
                        targetRow["foldersubid"] = sourceRow["foldersubid"];
                        targetRow["error"] = sourceRow["error"];
                        targetRow["errorCount"] = sourceRow["errorCount"];
                        batchTable.Rows.Add(targetRow);
                    }

                    // Call stored procedure with batch
                    using (var cmd = new SqlCommand("MergePermanentChangeLog", conn))
                    {
                        cmd.CommandType = CommandType.StoredProcedure;

                        var updatesParameter = new SqlParameter("@permanentChangeLog", SqlDbType.Structured)
                        {
                            TypeName = "PermanentChangeLogTableType",
                            Value = batchTable
                        };

                        cmd.Parameters.Add(updatesParameter);
                        cmd.ExecuteNonQuery();

                        totalProcessed += (endIndex - i);
                    }
                }
            }

            return totalProcessed;
        }

        public void DeleteUnusedAclGroups()
        {
            using (var conn = new SqlConnection(_connectionString))
            {
                using (var command = new SqlCommand())
                {
                    command.Connection = conn; 
                    // Removes AclGroups rows whose GroupsHash is not used by any row in Items,
                    // across every content source; the left-join anti-match keeps any group still
                    // referenced by at least one item.
                    command.CommandText = @"
                DELETE ag
                FROM AclGroups ag
                LEFT JOIN Items i ON ag.[GroupsHash] = i.[GroupsHash]
                WHERE i.[GroupsHash] IS NULL";
                    conn.Open(); 
                    command.ExecuteNonQuery();
                }
            }
        }

        public void DeleteAclGroupsByContentId(int contentId)
        {
            using (var conn = new SqlConnection(_connectionString))
            {
                using (var command = new SqlCommand())
                {
                    command.Connection = conn;
                    // Removes every AclGroups row for that content id; when there are none,
                    // nothing changes.
                    command.CommandText = @"DELETE FROM AclGroups WHERE contentId = @contentId";
                    command.Parameters.AddWithValue("@contentId", contentId);
                    conn.Open();
                    command.ExecuteNonQuery();
                }
            }
        }

        protected override SqlCommand CreateUpdateCommand(IEnumerable<ColumnValueBase> columnValues)
        {
            var command = new SqlCommand();
            // Builds the SET clause from each column value, with parameters named after the
            // columns: ContentId and Groups give "UPDATE AclGroups SET ContentId = @ContentId,
            // Groups = @Groups WHERE Id = @Id". The statement also needs an @Id parameter, and
            // since the command has no connection, the caller must attach one.
            command.CommandText = string.Format("UPDATE {0} SET {1} WHERE Id = @Id", _tableName, string.Join(", ", columnValues.Select(x => x.Column.Name + " = @" + x.Column.Name)));

            FillCommandParameters(command, columnValues);

            return command;
        }
    }
}
