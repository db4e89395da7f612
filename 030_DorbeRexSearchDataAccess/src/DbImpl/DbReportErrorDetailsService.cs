/*
 * Reads and writes rows of the REP_ErrorDetails table through the shared DAL base class, and also
 * builds error and warning summaries for one crawl directly from CrawlMessages. The two overrides
 * map an item to and from the columns declared in Columns, so the names and SQL types there must
 * match the table. GetReportErrorsFromCrawlMessages opens its own connection, runs one grouped
 * query, maps each row to a new item and wraps any failure in ApplicationException.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Microsoft.Data.SqlClient;
using DorbeRex.Search.Service.Interfaces;

namespace DorbeRex.Search.DataAccess.DbImpl
{
    internal class DbReportErrorDetailsService : DbDalServiceBase<ReportErrorDetailsItem>, IReportErrorDetailsService
    {
        public DbReportErrorDetailsService(string connectionString) : base(connectionString, "REP_ErrorDetails")
        {
        }

        public override ReportErrorDetailsItem Create()
        {
            return new ReportErrorDetailsItem();
        }


        /// <summary>
        /// Each returned item counts the messages that share the same crawl, message type, folder
        /// flag, source and text. A crawl with no error or warning messages yields an empty list,
        /// not null.
        /// </summary>
        public List<ReportErrorDetailsItem> GetReportErrorsFromCrawlMessages(int jobId)
        {
            var errorItems = new List<ReportErrorDetailsItem>();

            try
            {
                using (var conn = new SqlConnection(_connectionString))
                {
                    conn.OpenWithRetry();
                    using (var command = new SqlCommand())
                    {
                        command.Connection = conn;

                        // The CASE expressions turn the stored 'E'/'W' codes and the folder flag
                        // into readable labels. Ordering by MessageType puts errors before
                        // warnings and then the largest groups first: for example, 12 identical
                        // errors come before 3, and both come before any warning.
                        var sql = @"
                        SELECT
                        CrawlId,
                        CASE MessageType
                            WHEN 'E' THEN 'Error'
                            WHEN 'W' THEN 'Warning'
                            ELSE 'Unknown'
                        END AS Type,
                        CASE isFolderRelated
                            WHEN 1 THEN 'Folder'
                            WHEN 0 THEN 'Document'
                            ELSE 'Unknown'
                        END AS ItemType,
                        Source,
                        Message AS ErrorOrWarningMessage,
                        COUNT(*) AS ItemCount
                        FROM
                        CrawlMessages
                        WHERE MessageType IN ('E', 'W') AND CrawlId = @CrawlId
                        GROUP BY
                        CrawlId,
                        MessageType,
                        isFolderRelated,
                        Source,
                        Message
                        ORDER BY
                        CrawlId,
                        MessageType,
                        ItemCount DESC;";

                        command.CommandText = sql;
                        // The method argument is named jobId, but it is matched against CrawlId.
                        command.Parameters.AddWithValue("@CrawlId", jobId);

                        using (var reader = command.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                var item = new ReportErrorDetailsItem();

                                // Columns are looked up by their SQL alias, so renaming an alias
                                // in the query also requires changing the matching read here.
                                // GetString throws on NULL, so Source and Message must be non-null
                                // in the grouped rows for a read to succeed.
                                item.CrawlId = reader.GetInt32(reader.GetOrdinal("CrawlId"));
                                item.Type = reader.GetString(reader.GetOrdinal("Type"));
                                item.Source = reader.GetString(reader.GetOrdinal("Source"));
                                item.Message = reader.GetString(reader.GetOrdinal("ErrorOrWarningMessage"));
                                item.ItemType = reader.GetString(reader.GetOrdinal("ItemType"));
                                item.ItemCount = reader.GetInt32(reader.GetOrdinal("ItemCount"));

                                errorItems.Add(item);
                            }
                        }

                    }
                }
            }
            catch (SqlException ex)
            {
                // SQL failures, including connection and query errors, are reported with the job
                // id and keep the original exception as the inner one; an ApplicationException
                // thrown here is not caught again by the clause below.
                throw new ApplicationException($"Database connection error while retrieving error details for job {jobId}: {ex.Message}", ex);
            }
            catch (Exception ex)
            {
                throw new ApplicationException($"Unexpected error while retrieving error details for job {jobId}: {ex.Message}", ex);
            }

            return errorItems;
        }


        #region Helper Methods

        /// <summary>
        /// Fills an item from one reader row, using the column-name-to-ordinal map that the base
        /// class passes in.
        /// </summary>
        protected override void UpdateDataObjectFromDatabaseItem(ReportErrorDetailsItem dataObject, SqlDataReader dbItem, Dictionary<string, int> dataReaderColumns)
        {
            dataObject.CrawlId = ReadColumnValue(Columns.CrawlId, dbItem, dataReaderColumns);
            dataObject.Source = ReadColumnValue(Columns.Source, dbItem, dataReaderColumns);
            dataObject.Message = ReadColumnValue(Columns.Message, dbItem, dataReaderColumns);
            dataObject.Type = ReadColumnValue(Columns.Type, dbItem, dataReaderColumns);
            dataObject.ItemType = ReadColumnValue(Columns.ItemType, dbItem, dataReaderColumns);
            dataObject.ItemCount = ReadColumnValue(Columns.ItemCount, dbItem, dataReaderColumns);
        }

        protected override List<ColumnValueBase> CreateColumnValuesFromDataObject(ReportErrorDetailsItem dataObject)
        {
            // Appends this table's own columns to whatever the base implementation returns.
            var columnValues = base.CreateColumnValuesFromDataObject(dataObject);

            columnValues.Add(Columns.CrawlId.CreateColumnValue(dataObject.CrawlId));
            columnValues.Add(Columns.Source.CreateColumnValue(dataObject.Source));
            columnValues.Add(Columns.Message.CreateColumnValue(dataObject.Message));
            columnValues.Add(Columns.Type.CreateColumnValue(dataObject.Type));
            columnValues.Add(Columns.ItemType.CreateColumnValue(dataObject.ItemType));
            columnValues.Add(Columns.ItemCount.CreateColumnValue(dataObject.ItemCount));

            return columnValues;
        }

        /// <summary>
        /// Column names and SQL types shared by the read and write overrides above.
        /// </summary>
        static class Columns
        {
            public static readonly Column<int> CrawlId = new Column<int>("CrawlId", SqlDbType.Int);
            public static readonly Column<string> Source = new Column<string>("Source", SqlDbType.NVarChar);
            public static readonly Column<string> Message = new Column<string>("Message", SqlDbType.NVarChar);
            public static readonly Column<string> Type = new Column<string>("Type", SqlDbType.NVarChar);
            public static readonly Column<string> ItemType = new Column<string>("ItemType", SqlDbType.NVarChar);
            public static readonly Column<int> ItemCount = new Column<int>("ItemCount", SqlDbType.Int);
        }

        #endregion
    }
}
