/*
 * Maps crawled items to and from rows of the Items table, and removes everything stored for one
 * piece of content. Reads go through the base class's filter query with typed parameters and come
 * back through UpdateDataObjectFromDatabaseItem. Writes take their column list from
 * CreateColumnValuesFromDataObject. Both sides share the column definitions in the nested Columns
 * class, so a column added to one mapping needs its counterpart in the other. DeleteByContentId
 * opens a connection from the stored connection item and hands it to DeleteItems, which clears the
 * content's rows from the items table and three related tables, in a fixed order, on that one
 * connection.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Microsoft.Data.SqlClient;
using DorbeRex.Search.Service.Interfaces.V4;

namespace DorbeRex.Search.DataAccess.DbImpl
{
    internal class DbItemService : DbDalServiceBase<CrawledItem>, IItemService
    {
        /// <summary>
        /// Kept whole, not just its connection string, because OpenDbConnection passes the full
        /// item to CacheDbConnectionHelper; the base class only receives the connection string.
        /// </summary>
        private readonly DatabaseConnectionItem _dbConnection;

        public DbItemService(DatabaseConnectionItem dbConnection) : base(dbConnection.ConnectionString, "Items")
        {
            _dbConnection = dbConnection;
        }

        /// <summary>
        /// Returns only the number of rows removed from the items table. The connection is disposed
        /// when DeleteItems returns or throws, so each call opens its own.
        /// </summary>
        public int DeleteByContentId(int targetId, int contentId)
        {
            using (var connection = OpenDbConnection())
            {
                return DeleteItems(connection, targetId, contentId);
            }
        }

        public override CrawledItem Create() => new CrawledItem();

        /// <summary>
        /// Looks up a folder row of one destination and content by both hashes, matching the
        /// destinationId argument against the dest_id column. Returns null when no row matches; if
        /// several match, FirstOrDefault keeps only the first row the query yields.
        /// </summary>
        public CrawledItem GetFolder(int destinationId, int contentId, string folderHash, string uniqueHash)
        {
            var filter = "WHERE dest_id = @destinationId AND contentid = @contentId AND IsFolder = 1 AND folderHash = @folderHash AND uniqueHash = @uniqueHash";

            // The hash parameters are typed VarChar(50) to match the VarChar hash columns, instead
            // of the NVarChar type a plain string value would be given.
            var uniqueHashParam = new SqlParameter("@uniqueHash", SqlDbType.VarChar, 50) { Value = uniqueHash };
            var folderHashParam = new SqlParameter("@folderHash", SqlDbType.VarChar, 50) { Value = folderHash };

            return GetByFilter(filter, new SqlParameter("@destinationId", destinationId), new SqlParameter("@contentId", contentId), folderHashParam, uniqueHashParam).FirstOrDefault();
        }

        /// <summary>
        /// Same lookup as GetFolder but without the IsFolder and folderHash conditions, so it
        /// matches files and folders alike. Here targetId is the value compared with dest_id.
        /// </summary>
        public CrawledItem GetItem(int targetId, int contentId, string uniqueHash)
        {
            var uniqueHashParam = new SqlParameter("@uniqueHash", SqlDbType.VarChar, 50) { Value = uniqueHash };

            return GetByFilter("WHERE dest_id = @targetId AND contentId = @contentId AND uniqueHash = @uniqueHash", new SqlParameter("@targetId", targetId), new SqlParameter("@contentId", contentId), uniqueHashParam).FirstOrDefault();
        }

        /// <summary>
        /// Builds the write column list, with the base class's columns first and the item-specific
        /// ones appended after them. Sync tokens are stored as their ToString text and rebuilt from
        /// that text in UpdateDataObjectFromDatabaseItem, so the two conversions must stay inverse.
        /// </summary>
        protected override List<ColumnValueBase> CreateColumnValuesFromDataObject(CrawledItem dataObject)
        {
            var columns = new ColumnValueBase[]
                          {
                              Columns.ItemId.CreateColumnValue(dataObject.SourceId),
                              Columns.ItemSubId.CreateColumnValue(dataObject.SourceSubId),
                              Columns.FolderId.CreateColumnValue(dataObject.SourceFolderId),
                              Columns.FolderSubId.CreateColumnValue(dataObject.SourceFolderSubId),
                              Columns.UniqueHash.CreateColumnValue(dataObject.UniqueHash),
                              Columns.GroupHash.CreateColumnValue(dataObject.GroupHash),
                              Columns.DestinationId.CreateColumnValue(dataObject.DestinationId),
                              Columns.ItemLastUpdate.CreateColumnValue(dataObject.LastUpdateDate),
                              Columns.IsFolder.CreateColumnValue(dataObject.IsFolder),
                              Columns.Extension.CreateColumnValue(dataObject.Extension),
                              Columns.RemoteId.CreateColumnValue(dataObject.TargetId),
                              Columns.ErrorCount.CreateColumnValue(dataObject.ErrorCount),
                              Columns.NextEnumerationSyncToken.CreateColumnValue(dataObject.NextEnumerationSyncToken.ToString()),
                              Columns.NextAdditionalChangesSyncToken.CreateColumnValue(dataObject.NextAdditionalChangesSyncToken.ToString()),
                              Columns.FolderHash.CreateColumnValue(dataObject.FolderHash),
                              Columns.GroupsHash.CreateColumnValue(dataObject.GroupsHash),
                              Columns.MembersHash.CreateColumnValue(dataObject.MembersHash),
                          };
            var result = base.CreateColumnValuesFromDataObject(dataObject);
            result.AddRange(columns);
            return result;
        }

        /// <summary>
        /// Fills an item from the current reader row, using the shared Id column plus the same
        /// Columns definitions as the write side.
        /// </summary>
        protected override void UpdateDataObjectFromDatabaseItem(CrawledItem dataObject, SqlDataReader dbItem, Dictionary<string, int> dataReaderColumns)
        {
            dataObject.NullableId = ReadColumnValue<int>(CommonColumns.Id, dbItem, dataReaderColumns);
            dataObject.DestinationId = ReadColumnValue<int>(Columns.DestinationId, dbItem, dataReaderColumns);
            // Column and property names differ in places: itemid feeds SourceId, folderid feeds
            // SourceFolderId and remoteid feeds TargetId.
            dataObject.SourceId = ReadColumnValue<string>(Columns.ItemId, dbItem, dataReaderColumns);
            dataObject.SourceSubId = ReadColumnValue<string>(Columns.ItemSubId, dbItem, dataReaderColumns);
            dataObject.SourceFolderId = ReadColumnValue<string>(Columns.FolderId, dbItem, dataReaderColumns);
            dataObject.SourceFolderSubId = ReadColumnValue<string>(Columns.FolderSubId, dbItem, dataReaderColumns);
            dataObject.UniqueHash = ReadColumnValue<string>(Columns.UniqueHash, dbItem, dataReaderColumns);
            dataObject.FolderHash = ReadColumnValue<string>(Columns.FolderHash, dbItem, dataReaderColumns);
            dataObject.GroupHash = ReadColumnValue<string>(Columns.GroupHash, dbItem, dataReaderColumns);
            dataObject.LastUpdateDate = ReadColumnValue<System.DateTime>(Columns.ItemLastUpdate, dbItem, dataReaderColumns);
            dataObject.IsFolder = ReadColumnValue<bool>(Columns.IsFolder, dbItem, dataReaderColumns);
            dataObject.Extension = ReadColumnValue<string>(Columns.Extension, dbItem, dataReaderColumns);
            dataObject.TargetId = ReadColumnValue<string>(Columns.RemoteId, dbItem, dataReaderColumns);
            dataObject.ErrorCount = ReadColumnValue<int>(Columns.ErrorCount, dbItem, dataReaderColumns);
            // A null token column becomes an empty string, so a SyncToken is always built and the
            // property is never left null.
            dataObject.NextEnumerationSyncToken = new SyncToken(ReadColumnValue<string>(Columns.NextEnumerationSyncToken, dbItem, dataReaderColumns) ?? "");
            dataObject.NextAdditionalChangesSyncToken = new SyncToken(ReadColumnValue<string>(Columns.NextAdditionalChangesSyncToken, dbItem, dataReaderColumns) ?? "");
            dataObject.GroupsHash = ReadColumnValue<int>(Columns.GroupsHash, dbItem, dataReaderColumns);
            dataObject.MembersHash = ReadColumnValue<int>(Columns.MembersHash, dbItem, dataReaderColumns);
        }

        /// <summary>
        /// Removes a content's data from four tables in turn on the caller's open connection, with
        /// TOP limiting each statement to 10000 rows. Items and CrawlMessages are filtered by both
        /// target and content. PermanentChangelog and CrawlQueue are filtered by content alone, so
        /// they lose the content's rows for every target. Only the items count is returned; the
        /// counts from the other three tables are discarded.
        /// </summary>
        static int DeleteItems(SqlConnection connection, int targetId, int contentId)
        {
            var itemRowsDeleted = 0;
            // In the items table the target id is matched against dest_id; in CrawlMessages below
            // it is matched against a targetId column.
            using (var cmd = new SqlCommand("DELETE TOP(10000) FROM items WHERE dest_id = @targetId AND contentid = @contentId"))
            {
                cmd.Connection = connection;
                cmd.Parameters.AddWithValue("@targetId", targetId);
                cmd.Parameters.AddWithValue("@contentId", contentId);

                itemRowsDeleted = DbHelper.ExecuteBatchCommand(cmd);
            }

            using (var cmd = new SqlCommand("DELETE TOP(10000) FROM PermanentChangelog WHERE contentid = @contentId"))
            {
                cmd.Connection = connection;              
                cmd.Parameters.AddWithValue("@contentId", contentId);

                DbHelper.ExecuteBatchCommand(cmd);
            }

            using (var cmd = new SqlCommand("DELETE TOP(10000) FROM CrawlMessages WHERE targetId = @targetId AND contentid = @contentId"))
            {
                cmd.Connection = connection;
                cmd.Parameters.AddWithValue("@targetId", targetId);
                cmd.Parameters.AddWithValue("@contentId", contentId);

                DbHelper.ExecuteBatchCommand(cmd);                
            }

            using (var cmd = new SqlCommand("DELETE TOP(10000) FROM CrawlQueue WHERE contentid = @contentId"))
            {
                cmd.Connection = connection;                
                cmd.Parameters.AddWithValue("@contentId", contentId);

                DbHelper.ExecuteBatchCommand(cmd);
            }

            return itemRowsDeleted;
        }

        /// <summary>
        /// Connections come from CacheDbConnectionHelper using the stored connection item, not from
        /// the connection string given to the base class.
        /// </summary>
        private SqlConnection OpenDbConnection()
        {
            return CacheDbConnectionHelper.OpenConnection(_dbConnection);
        }

        /// <summary>
        /// Holds the name and SQL type of each Items column beyond the base class's own, shared by
        /// the read and write mappings. The filter strings in GetFolder, GetItem and DeleteItems
        /// spell column names out separately.
        /// </summary>
        static class Columns
        {
            public static readonly Column<string> ItemId = new Column<string>("itemid", SqlDbType.NVarChar);
            public static readonly Column<string> ItemSubId = new Column<string>("itemsubid", SqlDbType.NVarChar);
            public static readonly Column<string> FolderId = new Column<string>("folderid", SqlDbType.NVarChar);
            public static readonly Column<string> FolderSubId = new Column<string>("foldersubid", SqlDbType.NVarChar);
            public static readonly Column<string> UniqueHash = new Column<string>("uniqueHash", SqlDbType.VarChar);
            public static readonly Column<string> FolderHash = new Column<string>("folderHash", SqlDbType.VarChar);
            public static readonly Column<string> GroupHash = new Column<string>("groupHash", SqlDbType.VarChar);
            public static readonly Column<System.DateTime> ItemLastUpdate = new Column<System.DateTime>("itemlastupdate_d", SqlDbType.DateTime);
            public static readonly Column<int> DestinationId = new Column<int>("dest_id", SqlDbType.Int);
            public static readonly Column<bool> IsFolder = new Column<bool>("isFolder", SqlDbType.Bit);
            public static readonly Column<string> Extension = new Column<string>("extension", SqlDbType.NVarChar);
            public static readonly Column<string> RemoteId = new Column<string>("remoteid", SqlDbType.NVarChar);
            public static readonly Column<int> ErrorCount = new Column<int>("errorCount", SqlDbType.Int);
            public static readonly Column<string> NextEnumerationSyncToken = new Column<string>("NextEnumerationSyncToken", SqlDbType.NVarChar);
            public static readonly Column<string> NextAdditionalChangesSyncToken = new Column<string>("NextAdditionalChangesSyncToken", SqlDbType.NVarChar);
            /// <summary>
            /// These two hashes are stored as ints, unlike the text hash columns above.
            /// </summary>
            public static readonly Column<int> GroupsHash = new Column<int>("GroupsHash", SqlDbType.Int);
            public static readonly Column<int> MembersHash = new Column<int>("MembersHash", SqlDbType.Int);
        }
    }
}
