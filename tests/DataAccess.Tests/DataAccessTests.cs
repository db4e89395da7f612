using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using DorbeRex.Search.DataAccess;
using DorbeRex.Search.DataAccess.DbImpl;
using DorbeRex.Toolkit.Common;
using Microsoft.Data.SqlClient;
using Xunit;

namespace DataAccess.Tests
{
    public class DataAccessTests
    {
        static readonly string ConnectionString = ConfigurationManager.ConnectionStrings["ConfigurationDatabase"].ConnectionString;

        static DataAccessTests()
        {
            DorbeRex.Search.Logging.LogManager.Reconfigure(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Logging.config"), System.IO.Path.GetTempPath());
        }

        [Fact]
        public void AServiceCallWithoutAServerThrowsSqlException()
        {
            var factory = new DalServiceFactory(ConnectionString);
            Assert.Throws<SqlException>(() => factory.GetConnectionService().GetAll());
            using (var result = factory.GetDestinationService().GetQueryable())
                Assert.Throws<SqlException>(() => System.Linq.Enumerable.ToList(result.Data));
        }

        [Fact]
        public void ColumnValuesConvertBothWays()
        {
            Assert.Equal("Finished", new Column<CrawlItemStatus>("Status", SqlDbType.NVarChar).CreateColumnValue(CrawlItemStatus.Finished).Value);
            Assert.Equal(2, new Column<CrawlItemStatus>("Status", SqlDbType.Int).CreateColumnValue(CrawlItemStatus.Finished).Value);
            Assert.Equal(DBNull.Value, new Column<string>("Title", SqlDbType.NVarChar).CreateColumnValue(null).Value);

            Assert.Equal(CrawlItemStatus.Failed, new Column<CrawlItemStatus>("Status", SqlDbType.NVarChar).FromDbValue("failed"));
            Assert.Equal(CrawlItemStatus.Batched, new Column<CrawlItemStatus>("Status", SqlDbType.Int).FromDbValue(1));
            Assert.Null(new Column<int?>("MasterContentId", SqlDbType.Int).FromDbValue(DBNull.Value));
            Assert.Equal(5L, new Column<long>("Size", SqlDbType.BigInt).FromDbValue(5));
        }

        [Fact]
        public void QueryTextIsBuiltFromColumnsAndFilters()
        {
            Assert.Equal("UPDATE Items SET status = @status ,error = NULL  WHERE Id = @Id",
                DbQueryStringProvider.GetUpdateQueryByFilter("Items", new Dictionary<string, string> { { "status", "@status" }, { "error", "NULL" } }, "WHERE Id = @Id"));
            Assert.Equal("##Temp", DbQueryStringProvider.EnsureTempTableName(DbQueryStringProvider.EnsureTempTableName("Temp")));

            var table = new DataTable();
            table.Columns.Add("itemid", typeof(string));
            table.Columns.Add("isFolder", typeof(bool));
            Assert.EndsWith("CREATE TABLE ##T ([itemid] [nvarchar] (4000), [isFolder] [bit])", DbQueryStringProvider.CreateTemporaryTableQuery("tempdb..", "##T", table));
        }

        [Fact]
        public void CrawlLogFiltersMapToColumnsAndParameters()
        {
            var service = new DbCrawlLogService(ConnectionString);
            var folder = service.MapField(new DorbeRex.Search.DataAccess.Filtering.FilterMappingInfo { FieldName = "type", FieldValue = "Folder", Operator = "eq" });
            Assert.Equal(("isFolder", "=", "1"), (folder.FieldName, folder.Operator, folder.FieldValue));
            Assert.StartsWith("@isFolder", folder.ParameterName);

            var url = service.MapField(new DorbeRex.Search.DataAccess.Filtering.FilterMappingInfo { FieldName = "url", FieldValue = "http://a", Operator = "doesnotstartwith" });
            Assert.Equal(("NOT LIKE", "http://a%"), (url.Operator, url.FieldValue));

            Assert.Equal("1500", service.MapField(new DorbeRex.Search.DataAccess.Filtering.FilterMappingInfo { FieldName = "processingTime", FieldValue = "1.5", Operator = "gt" }).FieldValue);
            Assert.Throws<ArgumentException>(() => service.MapField(new DorbeRex.Search.DataAccess.Filtering.FilterMappingInfo { FieldName = "url;DROP TABLE Items", FieldValue = "x", Operator = "eq" }));
        }

        [Fact]
        public void ItemStateKeepsItsTypeThroughSerialization()
        {
            var state = new ItemState { Id = "doc1", TargetId = "remote1", LastFullCrawlJobHistoryId = 7 };
            var restored = Assert.IsType<ItemState>(CrawlItemState.Deserialize(state.Serialize()));
            Assert.Equal(("doc1", "remote1", (int?)7), (restored.Id, restored.TargetId, restored.LastFullCrawlJobHistoryId));
        }

        [Fact]
        public void ImportRejectsForeignTypeNamesBeforeTouchingTheDatabase()
        {
            var import = new DbExportImportService(new DalServiceFactory(ConnectionString));
            var json = "{\"Connection\":{\"$type\":\"System.Object, mscorlib\",\"Title\":\"x\"}}";
            Assert.Equal("File to import is invalid", Assert.Throws<ApplicationException>(() => import.ImportConnection(json)).Message);
        }

        [Fact]
        public void AuditRecordKeepsEnumValues()
        {
            Assert.Contains("\"Status\": 2", DorbeRex.Search.DataAccess.AuditLogging.AuditSanitizer.ToHashedJson(new { Status = CrawlItemStatus.Finished }));
        }

        [Fact]
        public void ByteArrayColumnOfATemporaryTableHoldsAnyLength()
        {
            var table = new DataTable();
            table.Columns.Add("content", typeof(byte[]));
            Assert.EndsWith("CREATE TABLE ##T ([content] [varbinary] (max))", DbQueryStringProvider.CreateTemporaryTableQuery("tempdb..", "##T", table));
        }

        [Fact]
        public void DecimalColumnOfATemporaryTableKeepsFractionalDigits()
        {
            var table = new DataTable();
            table.Columns.Add("price", typeof(decimal));
            Assert.EndsWith("CREATE TABLE ##T ([price] [decimal] (38, 10))", DbQueryStringProvider.CreateTemporaryTableQuery("tempdb..", "##T", table));
        }

        [Fact]
        public void PlainTextPassesThroughTryDecrypt()
        {
            Assert.Equal("plain", PasswordEncryption.TryDecrypt("plain"));
        }

        [Fact]
        public void ChangeLogIsNotSavedInTestBenchMode()
        {
            Assert.True(ChangeLogHelper.SaveChangeLog(new System.Collections.Hashtable(), 1, 2, "f", "", true, null));
        }
    }
}
