using Microsoft.Data.SqlClient;
using DorbeRex.Search.DataAccess.DbImpl;
using DorbeRex.Search.Logging;
using System;
using System.Collections.Generic;
using System.Data;
using static DorbeRex.Search.DataAccess.DbImpl.DbDalServiceBase<DorbeRex.Search.DataAccess.CrawledItem>;

namespace DorbeRex.Search.DataAccess
{
    /// <summary>
    /// Loads one crawl's items into a tempdb table and compares it with dbo.Items to find added,
    /// updated and deleted items. Call CreateTable before any other method, and DropTable last.
    /// </summary>
    public class DbTempItemService : DbDalServiceBase<CrawledItem>, ITempItemService
    {
        private SqlConnection _sqlConnection;
        private DataTable _dataTable;
        private const string TABLE_TYPE_NAME = "dbo.TemporaryItemsTableType";
        private const string INSERT_INTO_TABLE_PROC = "dbo.InsertIntoTempTable";
        private static readonly ILogger m_Logger = LogManager.GetLogger(typeof(DbTempItemService));
        private const string ITEMS_TABLE_NAME = "dbo.Items";
        private const string TEMP_DB_PREFIX = "tempdb.dbo.";
        private static class Columns
        {
            public static readonly Column<string> ItemId = new Column<string>("itemid", SqlDbType.NVarChar);
            public static readonly Column<string> ItemSubId = new Column<string>("itemsubid", SqlDbType.NVarChar);
            public static readonly Column<string> FolderId = new Column<string>("folderid", SqlDbType.NVarChar);
            public static readonly Column<string> FolderSubId = new Column<string>("foldersubid", SqlDbType.NVarChar);
            public static readonly Column<DateTime> ItemLastUpdate = new Column<DateTime>("itemlastupdate_d", SqlDbType.DateTime);
            public static readonly Column<bool> IsFolder = new Column<bool>("isFolder", SqlDbType.Bit);
            public static readonly Column<string> Extension = new Column<string>("extension", SqlDbType.NVarChar);
            public static readonly Column<string> RemoteId = new Column<string>("remoteid", SqlDbType.NVarChar);
            public static readonly Column<int> ErrorCount = new Column<int>("errorCount", SqlDbType.Int);
        }

        /// <summary>
        /// Column names here must match the table type used by the insert procedure and the names
        /// read back through Columns.
        /// </summary>
        public DbTempItemService(DatabaseConnectionItem dbConnection, string tempTableName) :
                            base(dbConnection.ConnectionString, DbQueryStringProvider.EnsureTempTableName(tempTableName))
        {
            _dataTable = new DataTable(_tableName);
            _dataTable.Columns.Add("itemid", typeof(string));
            _dataTable.Columns.Add("itemsubid", typeof(string));
            _dataTable.Columns.Add("folderid", typeof(string));
            _dataTable.Columns.Add("foldersubid", typeof(string));
            _dataTable.Columns.Add("itemlastupdate_d", typeof(DateTime));
            _dataTable.Columns.Add("extension", typeof(string));
            _dataTable.Columns.Add("errorCount", typeof(int));
            _dataTable.Columns.Add("remoteid", typeof(string));
            _dataTable.Columns.Add("isFolder", typeof(bool));
        }

        public override CrawledItem Create()
        {
            return new CrawledItem();
        }

        /// <summary>
        /// Keeps the connection open across calls. Every later query runs on this same connection,
        /// which keeps the temporary table reachable.
        /// </summary>
        public void CreateTable()
        {
            _sqlConnection = OpenConfiguredConnection();
            var command = new SqlCommand();
            command.CommandText = DbQueryStringProvider.CreateTemporaryTableQuery(TEMP_DB_PREFIX, _tableName, _dataTable);
            command.CommandType = CommandType.Text;
            command.Connection = _sqlConnection;
            command.ExecuteNonQuery();

        }

        /// <summary>
        /// Closes the shared connection and does nothing else; any cleanup of the table depends on
        /// the connection closing.
        /// </summary>
        public void DropTable()
        {
            _sqlConnection.Close();
        }

        protected override void UpdateDataObjectFromDatabaseItem(CrawledItem dataObject, SqlDataReader dbItem)
        {
            dataObject.SourceId = ReadColumnValue(DbTempItemService.Columns.ItemId, dbItem);
            dataObject.SourceSubId = ReadColumnValue(DbTempItemService.Columns.ItemSubId, dbItem);
            dataObject.SourceFolderId = ReadColumnValue(DbTempItemService.Columns.FolderId, dbItem);
            dataObject.SourceFolderSubId = ReadColumnValue(DbTempItemService.Columns.FolderSubId, dbItem);
            dataObject.LastUpdateDate = ReadColumnValue(DbTempItemService.Columns.ItemLastUpdate, dbItem);
            dataObject.IsFolder = ReadColumnValue(DbTempItemService.Columns.IsFolder, dbItem);
            dataObject.Extension = ReadColumnValue(DbTempItemService.Columns.Extension, dbItem);
            dataObject.TargetId = ReadColumnValue(DbTempItemService.Columns.RemoteId, dbItem);
            dataObject.ErrorCount = ReadColumnValue(DbTempItemService.Columns.ErrorCount, dbItem);
        }

        /// <summary>
        /// Replaces the rows in the reused DataTable and sends them all in one stored procedure
        /// call as a table-valued parameter.
        /// </summary>
        public void InsertItems(List<CrawledItem> tempCrawledItemsList)
        {
            PopulateDataTableRows(tempCrawledItemsList);
            using (SqlCommand sqlCommand = _sqlConnection.CreateCommand())
            {
                sqlCommand.CommandText = INSERT_INTO_TABLE_PROC;
                sqlCommand.CommandType = CommandType.StoredProcedure;
                SqlParameter sqlParameter = new SqlParameter();
                sqlParameter.SqlDbType = SqlDbType.Structured;
                sqlParameter.TypeName = TABLE_TYPE_NAME;
                // AddWithValue returns a new parameter, so the Structured type and type name set
                // just above are not applied to it.
                sqlParameter = sqlCommand.Parameters.AddWithValue("@table", _dataTable);
                SqlParameter sqlParameter2 = new SqlParameter();
                sqlParameter2 = sqlCommand.Parameters.AddWithValue("@TableName", TEMP_DB_PREFIX + _tableName);
                sqlCommand.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Returns stored items in this folder that have no matching temp row. Folders and items
        /// already marked deleted are left out. A null folder id or sub id is matched as an empty
        /// string.
        /// </summary>
        public List<CrawledItem> GetDeletedItems(int contentId, int destinationId, string folderID, string folderSubId)
        {
            List<CrawledItem> crawledItemsList = new List<CrawledItem>();
            SqlCommand commandFilter = new SqlCommand();
            string leftJoinOnClause = GetLeftJoinOnClause();
            // contentId and destinationId are ints, so placing them straight in the query text
            // adds only digits.
            string WhereConditions = "WHERE dbo.Items.itemid <> ''" +
                                    " AND tempdb.dbo." + _tableName + ".itemid IS NULL" +
                                      " AND " + string.Format("{0}.contentid = {1}", ITEMS_TABLE_NAME, contentId) +
                                      " AND " + string.Format("{0}.dest_id = {1}", ITEMS_TABLE_NAME, destinationId) +
                                      " AND dbo.Items.folderid = @folderId" +
                                      " AND dbo.Items.foldersubid = @folderSubId" +
                                      " AND dbo.Items.isFolder <> 1" +
                                      " AND dbo.Items.deleted <> 1 ";

            commandFilter.CommandText = DbQueryStringProvider.BuildLeftJoinQuery(ITEMS_TABLE_NAME, TEMP_DB_PREFIX + _tableName, leftJoinOnClause, WhereConditions);
            commandFilter.CommandType = CommandType.Text;
            commandFilter.Connection = _sqlConnection;
            commandFilter.Parameters.AddWithValue("@folderId", folderID ?? string.Empty);
            commandFilter.Parameters.AddWithValue("@folderSubId", folderSubId ?? string.Empty);

            using (var sdr = commandFilter.ExecuteReader())
            {
                while (sdr.Read())
                {
                    CrawledItem crawledItem = CreateDataObjectFromDbItem(sdr);
                    crawledItemsList.Add(crawledItem);
                }
            }
            return crawledItemsList;
        }

        /// <summary>
        /// Returns temp rows with no matching stored item. Rows with an empty item id are skipped.
        /// </summary>
        public List<CrawledItem> GetAddedItems()
        {
            List<CrawledItem> crawledItemsList = new List<CrawledItem>();
            string leftJoinOnClause = GetLeftJoinOnClause();
            string WhereConditions = "WHERE dbo.Items.itemid IS NULL" +
                                     " AND tempdb.dbo." + _tableName + ".itemid <> ''";

            SqlCommand command = new SqlCommand()
            {
                CommandText = DbQueryStringProvider.BuildLeftJoinQuery(TEMP_DB_PREFIX + _tableName, ITEMS_TABLE_NAME, leftJoinOnClause, WhereConditions),
                CommandType = CommandType.Text,
                Connection = _sqlConnection
            };

            using (var reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    CrawledItem crawledItem = CreateDataObjectFromDbItem(reader);
                    crawledItemsList.Add(crawledItem);
                }
            }

            return crawledItemsList;
        }

        /// <summary>
        /// Returns folder rows from the crawl whose key has no match in dbo.Items.
        /// </summary>
        public List<CrawledItem> GetAddedFolders()
        {
            List<CrawledItem> crawledItemsList = new List<CrawledItem>();
            string leftJoinOnClause = GetLeftJoinOnClause();
            string WhereConditions = "WHERE tempdb.dbo." + _tableName + ".isFolder = 1" +
                                    " AND dbo.Items.folderid IS NULL" +
                                    " AND tempdb.dbo." + _tableName + ".folderid <> ''";

            SqlCommand command = new SqlCommand()
            {
                CommandText = DbQueryStringProvider.BuildLeftJoinQuery(TEMP_DB_PREFIX + _tableName, ITEMS_TABLE_NAME, leftJoinOnClause, WhereConditions),
                CommandType = CommandType.Text,
                Connection = _sqlConnection
            };

            using (var reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    CrawledItem crawledItem = CreateDataObjectFromDbItem(reader);
                    crawledItemsList.Add(crawledItem);
                }
            }

            return crawledItemsList;
        }

        /// <summary>
        /// Returns items that match a stored row and have a newer last-update date. The date must
        /// be strictly greater, so equal dates are not counted as changes.
        /// </summary>
        public List<CrawledItem> GetUpdatedItems(int contentId, int destinationId)
        {
            List<CrawledItem> crawledItemsList = new List<CrawledItem>();
            SqlCommand commandFilter = new SqlCommand();
            string leftJoinOnClause = GetLeftJoinOnClause();
            string WhereConditions = "WHERE tempdb.dbo." + _tableName + ".itemlastupdate_d > dbo.Items.itemlastupdate_d" +
                                      " AND " + string.Format("{0}.contentid = {1}", ITEMS_TABLE_NAME, contentId) +
                                      " AND " + string.Format("{0}.dest_id = {1}", ITEMS_TABLE_NAME, destinationId) +
                                      " AND dbo.Items.deleted <> 1";


            commandFilter.CommandText = DbQueryStringProvider.BuildLeftJoinQuery(TEMP_DB_PREFIX + _tableName, ITEMS_TABLE_NAME, leftJoinOnClause, WhereConditions);
            commandFilter.CommandType = CommandType.Text;
            commandFilter.Connection = _sqlConnection;

            using (var sdr = commandFilter.ExecuteReader())
            {
                while (sdr.Read())
                {
                    CrawledItem crawledItem = CreateDataObjectFromDbItem(sdr);
                    crawledItemsList.Add(crawledItem);
                }
            }
            return crawledItemsList;
        }

        /// <summary>
        /// Items are matched on all four keys. Because NULL never compares equal in SQL, a NULL in
        /// any key column prevents a match.
        /// </summary>
        private string GetLeftJoinOnClause()
        {
            return "ON tempdb.dbo." + _tableName + ".itemid = dbo.Items.itemid" +
                    " AND tempdb.dbo." + _tableName + ".itemsubid = dbo.Items.itemsubid" +
                    " AND tempdb.dbo." + _tableName + ".folderid = dbo.Items.folderid" +
                    " AND tempdb.dbo." + _tableName + ".foldersubid = dbo.Items.foldersubid ";
        }

        private void PopulateDataTableRows(List<CrawledItem> tempCrawledItemsList)
        {
            _dataTable.Rows.Clear();
            foreach (CrawledItem crawledItem in tempCrawledItemsList)
            {
                DataRow row = _dataTable.NewRow();
                row["itemid"] = crawledItem.SourceId;
                row["itemsubid"] = crawledItem.SourceSubId;
                row["folderid"] = crawledItem.SourceFolderId;
                row["foldersubid"] = crawledItem.SourceFolderSubId;
                row["itemlastupdate_d"] = crawledItem.LastUpdateDate;
                row["isFolder"] = crawledItem.IsFolder;
                row["extension"] = crawledItem.Extension;
                row["remoteid"] = crawledItem.TargetId;
                row["errorCount"] = crawledItem.ErrorCount;
                _dataTable.Rows.Add(row);
            }
        }

    }

}
