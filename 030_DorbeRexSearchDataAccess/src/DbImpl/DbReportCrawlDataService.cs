/*
 * Reads finished crawl jobs from JobHistory for crawl reporting, flags them once they are handled,
 * maps report rows for REP_CrawlData and prunes old ones. GetJobHistoryItemsForReporting returns
 * finished full or incremental target update jobs not yet flagged. MarkJobHistoryItemAsProcessed
 * sets that flag for one job, and until it is called the same job comes back on every query.
 * DeleteCascade removes report rows older than a given age together with their error details. Its
 * database methods rethrow failures as ApplicationException with the original as the inner
 * exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DorbeRex.Search.Service.Interfaces.V4;
using Microsoft.Data.SqlClient;
using System.Data;

namespace DorbeRex.Search.DataAccess.DbImpl
{
    /// <summary>
    /// Database implementation for reporting data access service
    /// </summary>
    public class DbReportCrawlDataService : DbDalServiceBase<ReportCrawlDataItem>, IReportCrawlDataService
    {
        /// <summary>
        /// Database column definitions for REP_CrawlData table
        /// </summary>
        private static class Columns
        {
            public static readonly Column<int> CrawlId = new Column<int>("CrawlId", SqlDbType.Int);
            public static readonly Column<string> CrawlTitle = new Column<string>("CrawlTitle", SqlDbType.NVarChar);
            public static readonly Column<string> Status = new Column<string>("Status", SqlDbType.NVarChar);
            public static readonly Column<string> Message = new Column<string>("Message", SqlDbType.NVarChar);
            public static readonly Column<DateTime> CreatedAt = new Column<DateTime>("CreatedAt", SqlDbType.DateTime);
            public static readonly Column<DateTime> StartTime = new Column<DateTime>("StartTime", SqlDbType.DateTime);
            /// <summary>
            /// EndTime is the only nullable column, since the job history query can return a NULL
            /// EndTime.
            /// </summary>
            public static readonly Column<DateTime?> EndTime = new Column<DateTime?>("EndTime", SqlDbType.DateTime);
            public static readonly Column<int> Duration = new Column<int>("Duration", SqlDbType.Int);
            /// <summary>
            /// The three item counts are written on save but are not filled by
            /// GetJobHistoryItemsForReporting.
            /// </summary>
            public static readonly Column<int> SuccessfullItemsCount = new Column<int>("SuccessfullItemsCount", SqlDbType.Int);
            public static readonly Column<int> ErrorItemsCount = new Column<int>("ErrorItemsCount", SqlDbType.Int);
            public static readonly Column<int> WarningItemsCount = new Column<int>("WarningItemsCount", SqlDbType.Int);
        }

        /// <summary>
        /// Initializes a new instance of DbReportCrawlDataService
        /// </summary>
        /// <param name="connectionString">Database connection string</param>
        public DbReportCrawlDataService(string connectionString) : base(connectionString, "REP_CrawlData")
        {
        }

        /// <summary>
        /// Creates a new instance of ReportCrawlDataItem
        /// </summary>        
        /// <returns>New ReportCrawlDataItem instance</returns>
        public override ReportCrawlDataItem Create()
        {
            return new ReportCrawlDataItem();
        }

        /// <summary>
        /// Gets job history items that should be included in crawl reports
        /// </summary>
        /// <returns>List of job history items for reporting</returns>
        public List<ReportCrawlDataItem> GetJobHistoryItemsForReporting()
        {
            // SqlException and any other failure surface as ApplicationException with the method
            // name in the message.
            try
            {
                // Query JobHistory table for unprocessed items
                var jobHistoryItems = new List<ReportCrawlDataItem>();

                using (var conn = new SqlConnection(_connectionString))
                {
                    conn.OpenWithRetry();

                    using (var cmd = new SqlCommand())
                    {
                        cmd.Connection = conn;
                        // Selects jobs in one of three end states, not yet flagged, whose title
                        // contains either update phrase anywhere. Duration is DATEDIFF in seconds:
                        // StartTime 10:00:00 and EndTime 10:02:30 give 150, and the value is NULL
                        // while EndTime is NULL.
                        string sql = @"
                        SELECT 
                            Id,
                            JobTitle,
                            Status,
                            StatusMessage,
                            CreatedAt,
                            StartTime,
                            EndTime,
                            CASE 
                                WHEN EndTime IS NOT NULL 
                                THEN DATEDIFF(SECOND, StartTime, EndTime)
                                ELSE NULL 
                            END as Duration
                        FROM JobHistory
                        WHERE Status IN ('Completed', 'Failed', 'Stopped')
                        AND ProcessedByCrawlReporting = 0
                        AND (JobTitle LIKE '%Target Full Update%' OR JobTitle LIKE '%Target Incremental Update%')";

                        cmd.CommandText = sql;

                        using (SqlDataReader reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                var item = Create();

                                item.CrawlId = reader.GetInt32(reader.GetOrdinal("Id"));
                                item.CrawlTitle = reader.GetString(reader.GetOrdinal("JobTitle"));
                                item.Status = reader.GetString(reader.GetOrdinal("Status"));
                                // StatusMessage and EndTime are checked for NULL before reading.
                                // The other columns are read directly, so a NULL in them makes the
                                // Get call throw, and the catch below wraps that.
                                item.Message = reader.IsDBNull(reader.GetOrdinal("StatusMessage")) ? null : reader.GetString(reader.GetOrdinal("StatusMessage"));
                                item.CreatedAt = reader.GetDateTime(reader.GetOrdinal("CreatedAt"));
                                item.StartTime = reader.GetDateTime(reader.GetOrdinal("StartTime"));
                                item.EndTime = reader.IsDBNull(reader.GetOrdinal("EndTime")) ? (DateTime?)null : reader.GetDateTime(reader.GetOrdinal("EndTime"));
                                // A NULL duration, meaning no EndTime, becomes 0.
                                item.Duration = reader.IsDBNull(reader.GetOrdinal("Duration")) ? 0 : reader.GetInt32(reader.GetOrdinal("Duration"));
                                jobHistoryItems.Add(item);
                            }
                        }
                    }
                }

                // Reading marks nothing: each item must be passed to
                // MarkJobHistoryItemAsProcessed, or it is returned again on the next call.
                return jobHistoryItems;
            }
            catch (SqlException sqlEx)
            {
                throw new ApplicationException($"Database error in GetJobHistoryItemsForReporting: {sqlEx.Message}", sqlEx);
            }
            catch (Exception ex)
            {
                throw new ApplicationException($"Unexpected error in GetJobHistoryItemsForReporting: {ex.Message}", ex);
            }
        }



        /// <summary>
        /// Marks a job history item as processed by crawl reporting
        /// </summary>
        /// <param name="jobId">Job history record ID</param>
        public void MarkJobHistoryItemAsProcessed(int jobId)
        {
            try
            {
                using (var conn = new SqlConnection(_connectionString))
                {
                    conn.OpenWithRetry();

                    using (var cmd = new SqlCommand())
                    {
                        cmd.Connection = conn;
                        string sql = @"
                        UPDATE JobHistory 
                        SET ProcessedByCrawlReporting = 1 
                        WHERE Id = @JobId";

                        cmd.CommandText = sql;
                        cmd.Parameters.AddWithValue("@JobId", jobId);

                        cmd.ExecuteNonQuery();
                    }
                }

            }
            catch (SqlException sqlEx)
            {
                throw new ApplicationException($"Database error while marking job {jobId} as processed: {sqlEx.Message}", sqlEx);
            }
            catch (Exception ex)
            {
                throw new ApplicationException($"Unexpected error while marking job {jobId} as processed: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Performs cascade delete of crawl data and error data for records older than specified timespan
        /// </summary>
        /// <param name="maxAge">Maximum age of records to keep</param>
        /// <returns>Number of records deleted</returns>
        public int DeleteCascade(TimeSpan maxAge)
        {
            // Error details are deleted first, while the crawl rows their subquery selects still
            // exist; in the other order the subquery would find nothing and the details would
            // remain. Both statements run in one batch with the same cutoff.
            string commandText = @"
                DELETE FROM REP_ErrorDetails
                WHERE CrawlId IN (
                    SELECT CrawlId 
                    FROM REP_CrawlData
                    WHERE CreatedAt < @maxCreated
                );
                
                DELETE FROM REP_CrawlData
                WHERE CreatedAt < @maxCreated;
            ";

            int deletedRows = 0;
            try
            {
                using (SqlConnection conn = OpenConnection(_connectionString))
                {
                    SqlCommand cmd = new SqlCommand(commandText, conn);
                    cmd.Parameters.Add("@maxCreated", SqlDbType.DateTime);
                    // The cutoff is the current UTC time minus maxAge, so a maxAge of 30 days
                    // keeps rows created in the last 30 days. TimeSpan.Zero deletes everything
                    // created before now.
                    cmd.Parameters["@maxCreated"].Value = DateTime.UtcNow.Subtract(maxAge);

                    deletedRows += DbHelper.ExecuteBatchCommand(cmd);
                }
            }
            catch (SqlException sqlEx)
            {
                // The message shows maxAge in days, for example 7.5 for seven and a half days.
                throw new ApplicationException($"Database error during cascade delete for records older than {maxAge.TotalDays} days: {sqlEx.Message}", sqlEx);
            }
            catch (Exception ex)
            {
                throw new ApplicationException($"Unexpected error during cascade delete operation: {ex.Message}", ex);
            }

            return deletedRows;
        }

        /// <summary>
        /// Creates column values from a data object
        /// </summary>
        /// <param name="dataObject">Data object to convert</param>
        /// <returns>List of column values</returns>
        protected override List<ColumnValueBase> CreateColumnValuesFromDataObject(ReportCrawlDataItem dataObject)
        {
            // Appends the report columns after the base class's own column values; EndTime passes
            // through as null for jobs without an end time.
            var result = base.CreateColumnValuesFromDataObject(dataObject);

            result.Add(Columns.CrawlId.CreateColumnValue(dataObject.CrawlId));
            result.Add(Columns.CrawlTitle.CreateColumnValue(dataObject.CrawlTitle));
            result.Add(Columns.Status.CreateColumnValue(dataObject.Status));
            result.Add(Columns.Message.CreateColumnValue(dataObject.Message));
            result.Add(Columns.CreatedAt.CreateColumnValue(dataObject.CreatedAt));
            result.Add(Columns.StartTime.CreateColumnValue(dataObject.StartTime));
            result.Add(Columns.EndTime.CreateColumnValue(dataObject.EndTime));
            result.Add(Columns.Duration.CreateColumnValue(dataObject.Duration));
            result.Add(Columns.SuccessfullItemsCount.CreateColumnValue(dataObject.SuccessfullItemsCount));
            result.Add(Columns.ErrorItemsCount.CreateColumnValue(dataObject.ErrorItemsCount));
            result.Add(Columns.WarningItemsCount.CreateColumnValue(dataObject.WarningItemsCount));

            return result;
        }
    }
}
