/*
 * Stores and queries job run history in a SQL Server JobHistory table, with one row per run of a
 * job. Reads and writes of whole items go through the inherited queryable base, using the column
 * descriptors in Columns and the Entity Framework mapping in JobHistoryMap. Direct ADO.NET
 * commands handle heartbeats, status changes, timestamps and cleanup, each opening its own
 * connection. GetActiveJobs joins these pieces: it reads the newest row per job and converts
 * stored status, heartbeat age and the init and cleanup timestamps into a DisplayJobStatus through
 * GetDisplayJobStatus.
 */
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using DorbeRex.Search.Service.Interfaces;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;

namespace DorbeRex.Search.DataAccess.DbImpl
{
    /// <summary>
    /// Concrete job history store; the base class receives the connection string and table name and
    /// supplies _connectionString, _tableName, GetByFilter and the column helpers used below.
    /// </summary>
    internal class DbJobHistoryService
        : DbQueryableDalServiceBase<JobHistoryItem>, IJobHistoryService
    {
        /// <summary>
        /// Passes "JobHistory" as the table name, so Delete's SQL built from _tableName targets the
        /// same table as the hand-written queries.
        /// </summary>
        public DbJobHistoryService(string connectionString)
            : base(connectionString, "JobHistory")
        {
        }

        /// <summary>
        /// Factory for a blank item that the base class can fill.
        /// </summary>
        public override JobHistoryItem Create() => new JobHistoryItem();

        /// <summary>
        /// Returns one item per distinct JobId, namely its latest run, with DisplayStatus already
        /// computed; completed and failed runs are included too if they are the latest for their
        /// job.
        /// </summary>
        public IEnumerable<JobHistoryItem> GetActiveJobs()
        {
            var result = new List<JobHistoryItem>();
            using (SqlConnection targetDb = new SqlConnection(_connectionString))
            {
                targetDb.OpenWithRetry();
                // The inner query picks Max(Id) per JobId, so "latest" means highest Id, not
                // newest CreatedAt. Heartbeat age is computed on the server with GETUTCDATE, so it
                // is measured against the database clock in UTC.
                using (SqlCommand command = new SqlCommand("SELECT A.Id, A.JobId, A.JobTitle, A.Status, DATEDIFF(second, A.HeartBeat, GETUTCDATE()) AS TimeSinceLastHeartBeat, A.StartTime, A.EndTime, A.CleanupStartTime, A.InitEndTime, A.ContentId FROM JobHistory A INNER JOIN (SELECT JobId, Max(Id) JobHistoryId FROM JobHistory GROUP BY JobId) AS B ON A.Id = B.JobHistoryId", targetDb))
                {
                    using (SqlDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            int id = (int)reader["Id"];
                            // Status is stored as the enum name; Enum.Parse throws if the column
                            // holds a name JobStatus does not define, which aborts the whole read.
                            JobStatus status = (JobStatus)Enum.Parse(typeof(JobStatus), (string)reader["Status"]);
                            string jobId = (string)reader["JobId"];
                            string jobTitle = (string)reader["JobTitle"];
                            // A NULL HeartBeat makes DATEDIFF return NULL, which is treated as
                            // no heartbeat at all.
                            object t0 = reader["TimeSinceLastHeartBeat"];
                            // int.MaxValue acts as "infinitely old", so a job that never sent a
                            // heartbeat always fails both thresholds in GetDisplayJobStatus.
                            int timeSinceLastHeartBeat = t0 == DBNull.Value ? int.MaxValue : (int)t0;
                            DateTime startTime = (DateTime)reader["StartTime"];
                            object t = reader["EndTime"];
                            DateTime? endTime = t == DBNull.Value ? new DateTime?() : (DateTime)t;

                            object t1 = reader["InitEndTime"];
                            DateTime? initEndTime = t1 == DBNull.Value ? new DateTime?() : (DateTime)t1;

                            object t2 = reader["CleanupStartTime"];
                            DateTime? cleanupStartTime = t2 == DBNull.Value ? new DateTime?() : (DateTime)t2;

                            object t3 = reader["ContentId"];
                            int? contentId = t3 == DBNull.Value ? new int?() : (int)t3;

                            var item = new JobHistoryItem()
                            {
                                Id = id,
                                Status = status,
                                JobId = jobId,
                                JobTitle = jobTitle,
                                StartTime = startTime,
                                EndTime = endTime,
                                InitEndTime = initEndTime,
                                CleanupStartTime = cleanupStartTime,
                                ContentId = contentId
                            };

                            // Converts seconds to milliseconds in long arithmetic so int.MaxValue
                            // seconds cannot overflow, then clamps back to int. For example, 12 s
                            // becomes 12000 ms, and a NULL heartbeat becomes int.MaxValue ms.
                            item.DisplayStatus = GetDisplayJobStatus(item, (int)Math.Min((long)timeSinceLastHeartBeat * 1000, int.MaxValue));
                            result.Add(item);
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// timeSinceLastHeartBeat is in milliseconds. Under 15000 counts as the job still being
        /// alive. Under 5000 counts as a confirmed recent heartbeat, used to show a pause or stop
        /// that the job has not yet reached.
        /// </summary>
        public DisplayJobStatus GetDisplayJobStatus(JobHistoryItem jobHistoryItem, int timeSinceLastHeartBeat)
        {
            bool heartbeatExists = timeSinceLastHeartBeat < 15000;
            bool confirmHeartbeat = timeSinceLastHeartBeat < 5000;
            
            // Maps JobStatus to DisplayJobStatus by name. If the name has no match, TryParse fails
            // and displayStatus stays at the default value of DisplayJobStatus.
            Enum.TryParse(jobHistoryItem.Status.ToString(), out DisplayJobStatus displayStatus);

            switch (displayStatus)
            {
                // A Running row with no heartbeat for 15 s is shown as Standby when it has a
                // ContentId and as Interrupted otherwise. With a live heartbeat it is shown as
                // Initializing until InitEndTime is set, and then as Cleaning once
                // CleanupStartTime is set. Example: 12000 ms, InitEndTime set, no cleanup time
                // leaves it Running.
                case DisplayJobStatus.Running:
                    if (!heartbeatExists)
                    {
                        if (jobHistoryItem.ContentId.HasValue)
                            displayStatus = DisplayJobStatus.Standby;
                        else
                            displayStatus = DisplayJobStatus.Interrupted;
                    }
                    else if (!jobHistoryItem.InitEndTime.HasValue)
                        displayStatus = DisplayJobStatus.Initializing;
                    else if (jobHistoryItem.CleanupStartTime.HasValue)
                        displayStatus = DisplayJobStatus.Cleaning;
                    break;
                // A Paused row whose job sent a heartbeat within 5 s is shown as Pausing; after 5
                // s of silence it is shown as Paused.
                case DisplayJobStatus.Paused:
                    if (confirmHeartbeat) displayStatus = DisplayJobStatus.Pausing;
                    break;
                // The same 5 s rule applies to stops: a recent heartbeat shows Stopping, and
                // silence shows Stopped.
                case DisplayJobStatus.Stopped:
                    if (confirmHeartbeat) displayStatus = DisplayJobStatus.Stopping;
                    break;
                default:
                    break;
            }

            return displayStatus;
        }

        /// <summary>
        /// The key is the JobHistory row Id and the value is the heartbeat time to store. All
        /// updates go to the server as one batched command over a single connection.
        /// </summary>
        public void UpdateHeartBeats(Dictionary<int, DateTime> HeartBeats)
        {
            using (SqlConnection targetDb = new SqlConnection(_connectionString))
            {
                targetDb.OpenWithRetry();
                using (SqlCommand command = new SqlCommand() { Connection = targetDb })
                {
                    // Numbering parameters from 1 keeps each UPDATE bound to its own pair. For
                    // example, two entries produce @HeartBeat1/@Id1 and @HeartBeat2/@Id2.
                    var i = 1;
                    var queries = new StringBuilder();
                    foreach (var value in HeartBeats)
                    {
                        queries.AppendLine($"UPDATE JobHistory SET HeartBeat = @HeartBeat{i} WHERE Id = @Id{i}");
                        command.Parameters.AddWithValue($"@HeartBeat{i}", value.Value);
                        command.Parameters.AddWithValue($"@Id{i}", value.Key);
                        i++;
                    }
                    command.CommandText = queries.ToString();
                    command.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Returns Id to JobStatus for the requested rows. Ids with no matching row are simply
        /// absent from the result.
        /// </summary>
        public Dictionary<int, JobStatus> GetJobStatuses(IEnumerable<int> jobHistoryIds)
        {
            var result = new Dictionary<int, JobStatus>();

            using (SqlConnection targetDb = new SqlConnection(_connectionString))
            {
                targetDb.OpenWithRetry();
                // Builds one placeholder per id, for example "@Id1, @Id2, @Id3" for three ids.
                // jobHistoryIds is enumerated here and again in the loop below, so it must yield
                // the same items in the same order both times.
                var queryIds = string.Join(", ", Enumerable.Range(1, jobHistoryIds.Count()).Select(i => $"@Id{i}"));
                using (SqlCommand command = new SqlCommand("SELECT Id, Status FROM JobHistory WHERE Id IN ( " + queryIds + " )", targetDb))
                {
                    var i = 1;
                    foreach (var value in jobHistoryIds)
                    {
                        command.Parameters.AddWithValue($"@Id{i++}", value);
                    }
                    using (SqlDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // Duplicate input ids still return each row once from IN, so the Add
                            // here does not see the same key twice.
                            result.Add((int)reader["Id"], (JobStatus)Enum.Parse(typeof(JobStatus), (string)reader["Status"]));
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Marks every Running row without a ContentId as Interrupted, except the ids passed in.
        /// With an empty list no row is excluded.
        /// </summary>
        public void UpdateUnhandledInterruptedJobs(List<int> runningJobHistoryIds)
        {
            using (SqlConnection targetDb = new SqlConnection(_connectionString))
            {
                targetDb.OpenWithRetry();
                string excludeBasedOnIds = runningJobHistoryIds.Any() ? $" AND Id NOT IN ( {string.Join(",", runningJobHistoryIds)} )" : "";
                // The enum values are interpolated by name, which matches how Status is stored
                // elsewhere as ToString() text.
                using (SqlCommand command = new SqlCommand($"UPDATE JobHistory SET Status='{JobStatus.Interrupted}' WHERE Status='{JobStatus.Running}' AND ContentId IS NULL {excludeBasedOnIds}", targetDb))
                {
                    command.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Stopping is the only status change that also stamps EndTime, using the current UTC time.
        /// </summary>
        public void StopJob(int jobHistoryId)
        {
            SetJobStatus(jobHistoryId, JobStatus.Stopped, DateTime.UtcNow);
        }

        /// <summary>
        /// Pausing and resuming pass no end time, so EndTime is left unchanged.
        /// </summary>
        public void PauseJob(int jobHistoryId)
        {
           SetJobStatus(jobHistoryId, JobStatus.Paused, null);
        }

        public void ResumeJob(int jobHistoryId)
        {
            SetJobStatus(jobHistoryId, JobStatus.Running, null);
        }

        /// <summary>
        /// Updates one row's status, and its EndTime when one is given. Rows already Completed,
        /// Failed or Stopped are never changed. So resuming a stopped job has no effect, and a
        /// second StopJob keeps the first EndTime.
        /// </summary>
        private void SetJobStatus(int jobHistoryId, JobStatus status, DateTime? endTime)
        {
            using (SqlConnection targetDb = new SqlConnection(_connectionString))
            {
                targetDb.OpenWithRetry();
                string preventOverrideFinishedStatusCondition = "AND Status NOT IN ( @CompletedStatus, @FailedStatus, @StoppedStatus )";
                // The EndTime assignment and its parameter are added only together, so the SQL
                // never references an unbound @EndTime.
                string additionalUpdates = endTime.HasValue ? ", EndTime = @EndTime" : "";
                string sqlCommandText = $"UPDATE JobHistory SET Status = @Status {additionalUpdates} WHERE Id = @Id {preventOverrideFinishedStatusCondition}";
                using (SqlCommand command = new SqlCommand(sqlCommandText, targetDb))
                {
                    command.Parameters.AddWithValue("@Id", jobHistoryId);
                    command.Parameters.AddWithValue("@Status", status.ToString());
                    if (endTime.HasValue) command.Parameters.AddWithValue("@EndTime", endTime.Value);
                    command.Parameters.AddWithValue("@CompletedStatus", JobStatus.Completed.ToString());
                    command.Parameters.AddWithValue("@FailedStatus", JobStatus.Failed.ToString());
                    command.Parameters.AddWithValue("@StoppedStatus", JobStatus.Stopped.ToString());
                    command.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// InitEndTime is what moves a live Running job's display status from Initializing to
        /// Running in GetDisplayJobStatus.
        /// </summary>
        public void SetInitEndTime(int jobHistoryId, DateTime initEndTime)
        {
            using (SqlConnection targetDb = new SqlConnection(_connectionString))
            {
                targetDb.OpenWithRetry();
                string sqlCommandText = $"UPDATE JobHistory SET InitEndTime = @InitEndTime WHERE Id = @Id";
                using (SqlCommand command = new SqlCommand(sqlCommandText, targetDb))
                {
                    command.Parameters.AddWithValue("@Id", jobHistoryId);
                    command.Parameters.AddWithValue("@InitEndTime", initEndTime);
                    command.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Once CleanupStartTime is set, a live Running job is displayed as Cleaning.
        /// </summary>
        public void SetCleanupStartTime(int jobHistoryId, DateTime cleanupStartTime)
        {
            using (SqlConnection targetDb = new SqlConnection(_connectionString))
            {
                targetDb.OpenWithRetry();
                string sqlCommandText = $"UPDATE JobHistory SET CleanupStartTime = @CleanupStartTime WHERE Id = @Id";
                using (SqlCommand command = new SqlCommand(sqlCommandText, targetDb))
                {
                    command.Parameters.AddWithValue("@Id", jobHistoryId);
                    command.Parameters.AddWithValue("@CleanupStartTime", cleanupStartTime);
                    command.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Asks GetByFilter with 1 and a filter ordered newest CreatedAt first, then returns the
        /// first item, or null when the job has no rows.
        /// </summary>
        public JobHistoryItem GetLatest(string jobId)
        {
            ICollection<JobHistoryItem> items = GetByFilter(1, "WHERE JobId = @jobId ORDER BY CreatedAt DESC", new SqlParameter("@jobId", jobId));

            return items.FirstOrDefault();
        }

        /// <summary>
        /// Like GetLatest, but rows whose status text is exactly 'Skipped' are passed over.
        /// </summary>
        public JobHistoryItem GetLatestNotSkipped(string jobId)
        {
            ICollection<JobHistoryItem> items = GetByFilter(1, "WHERE JobId = @jobId AND Status != 'Skipped' ORDER BY CreatedAt DESC", new SqlParameter("@jobId", jobId));

            return items.FirstOrDefault();
        }

        /// <summary>
        /// Scope ids are stored with a "ContentSource-" prefix, so "7" is looked up as
        /// "ContentSource-7". The status is matched by its literal text.
        /// </summary>
        public ICollection<JobHistoryItem> GetRunningJobsForScope(string scopeId)
        {
            var newScopeId = "ContentSource-" + scopeId;
            var items = GetByFilter(10, "WHERE JobScopeId = @jobScopeId AND Status = 'Running'", new SqlParameter("@jobScopeId", newScopeId));

            return items;
        }

        /// <summary>
        /// Counts a job as started when it is Running or Paused. It uses the same prefixed scope id
        /// and passes 10 to GetByFilter.
        /// </summary>
        public ICollection<JobHistoryItem> GetStartedJobsForScope(string scopeId)
        {
            var newScopeId = "ContentSource-" + scopeId;
            var items = GetByFilter(10, "WHERE JobScopeId = @jobScopeId AND ( Status = 'Running' OR Status = 'Paused' )", new SqlParameter("@jobScopeId", newScopeId));

            return items;
        }

        /// <summary>
        /// Takes an integer content source id and builds the same prefixed scope key. It matches
        /// completed runs whose title starts with either update prefix and takes the highest Id.
        /// </summary>
        public JobHistoryItem GetLatestCompletedCrawlEntry(int contentSourceId)
        {
            var jobScopeId = $"ContentSource-{contentSourceId}";
            var items = GetByFilter(1, "WHERE JobScopeId = @jobScopeId AND Status = 'Completed' AND (JobTitle LIKE 'Target Full Update %' OR JobTitle LIKE 'Target Incremental Update %') order by Id desc",
                new SqlParameter("@jobScopeId", jobScopeId));

            return items.FirstOrDefault();
        }

        /// <summary>
        /// Deletes finished rows, those with a non-null EndTime, created before now minus maxAge;
        /// rows still running are kept regardless of age. For example, maxAge of 30 days removes
        /// finished rows created more than 30 days ago. Each DELETE statement is capped at 10000
        /// rows, and the command is executed through DbHelper.ExecuteBatchCommand.
        /// </summary>
        public int Delete(TimeSpan maxAge)
        {
            string deleteOldSql = "DELETE TOP(10000) FROM " + _tableName + " WHERE CreatedAt < @maxCreated AND EndTime IS NOT NULL";
            int numDeleted = 0;
            using (var connection = OpenConnection(_connectionString))
            {
                var command = new SqlCommand(deleteOldSql, connection);
                command.Parameters.Add("@maxCreated", SqlDbType.DateTime);
                // The cutoff is computed in UTC, so CreatedAt is assumed to be stored in UTC.
                command.Parameters["@maxCreated"].Value = DateTime.UtcNow.Subtract(maxAge);

                numDeleted += DbHelper.ExecuteBatchCommand(command);
            }
            return numDeleted;
        }

        /// <summary>
        /// Adds this table's columns to the common ones from the base. HeartBeat and
        /// CleanupStartTime are not included here; those columns are written by UpdateHeartBeats
        /// and SetCleanupStartTime.
        /// </summary>
        protected override List<ColumnValueBase> CreateColumnValuesFromDataObject(JobHistoryItem dataObject)
        {
            var columns = base.CreateColumnValuesFromDataObject(dataObject);

            columns.Add(Columns.JobId.CreateColumnValue(dataObject.JobId));
            columns.Add(Columns.JobTitle.CreateColumnValue(dataObject.JobTitle));
            columns.Add(Columns.StartTime.CreateColumnValue(dataObject.StartTime));
            columns.Add(Columns.EndTime.CreateColumnValue(dataObject.EndTime));
            columns.Add(Columns.Status.CreateColumnValue(dataObject.Status));
            columns.Add(Columns.StatusMessage.CreateColumnValue(dataObject.StatusMessage));
            columns.Add(Columns.ErrorDetails.CreateColumnValue(dataObject.ErrorDetails));
            columns.Add(Columns.AlertsString.CreateColumnValue(dataObject.AlertsString));
            columns.Add(Columns.JobScopeId.CreateColumnValue(dataObject.JobScopeId));
            columns.Add(Columns.FailedPage.CreateColumnValue(dataObject.FailedPage));
            columns.Add(Columns.ContentId.CreateColumnValue(dataObject.ContentId));
            columns.Add(Columns.CrawlStatistics.CreateColumnValue(dataObject.CrawlStatistics));
            columns.Add(Columns.InitEndTime.CreateColumnValue(dataObject.InitEndTime));

            return columns;
        }

        /// <summary>
        /// Fills an item from a reader row. dataReaderColumns is passed to each read along with the
        /// reader. The row Id goes into NullableId rather than Id.
        /// </summary>
        protected override void UpdateDataObjectFromDatabaseItem(JobHistoryItem dataObject, SqlDataReader dbItem, Dictionary<string, int> dataReaderColumns)
        {
            dataObject.NullableId = ReadColumnValue(CommonColumns.Id, dbItem, dataReaderColumns);
            dataObject.JobId = ReadColumnValue(Columns.JobId, dbItem, dataReaderColumns);
            dataObject.JobTitle = ReadColumnValue(Columns.JobTitle, dbItem, dataReaderColumns);
            dataObject.CreatedAt = ReadColumnValue(CommonColumns.CreatedAt, dbItem, dataReaderColumns);
            dataObject.ModifiedAt = ReadColumnValue(CommonColumns.ModifiedAt, dbItem, dataReaderColumns);
            dataObject.StartTime = ReadColumnValue(Columns.StartTime, dbItem, dataReaderColumns);
            dataObject.EndTime = ReadColumnValue(Columns.EndTime, dbItem, dataReaderColumns);
            dataObject.Status = ReadColumnValue(Columns.Status, dbItem, dataReaderColumns);
            dataObject.StatusMessage = ReadColumnValue(Columns.StatusMessage, dbItem, dataReaderColumns);
            dataObject.ErrorDetails = ReadColumnValue(Columns.ErrorDetails, dbItem, dataReaderColumns);
            dataObject.AlertsString = ReadColumnValue(Columns.AlertsString, dbItem, dataReaderColumns);
            dataObject.JobScopeId = ReadColumnValue(Columns.JobScopeId, dbItem, dataReaderColumns);
            dataObject.FailedPage = ReadColumnValue(Columns.FailedPage, dbItem, dataReaderColumns);
            dataObject.ContentId = ReadColumnValue(Columns.ContentId, dbItem, dataReaderColumns);
            dataObject.CrawlStatistics = ReadColumnValue(Columns.CrawlStatistics, dbItem, dataReaderColumns);
            dataObject.HeartBeat = ReadColumnValue(Columns.HeartBeat, dbItem, dataReaderColumns);
            dataObject.InitEndTime = ReadColumnValue(Columns.InitEndTime, dbItem, dataReaderColumns);
            dataObject.CleanupStartTime = ReadColumnValue(Columns.CleanupStartTime, dbItem, dataReaderColumns);
        }

        protected override IEntityTypeConfiguration<JobHistoryItem> CreateEntityMapping()
        {
            return new JobHistoryMap();
        }

        /// <summary>
        /// Typed column descriptors that pair each property with its column name and SQL type, used
        /// for both writing and reading.
        /// </summary>
        private static class Columns
        {
            public static readonly Column<string> JobId = new Column<string>("JobId", SqlDbType.NVarChar);
            public static readonly Column<string> JobTitle = new Column<string>("JobTitle", SqlDbType.NVarChar);
            public static readonly Column<DateTime> StartTime = new Column<DateTime>("StartTime", SqlDbType.DateTime);
            public static readonly Column<DateTime?> EndTime = new Column<DateTime?>("EndTime", SqlDbType.DateTime);
            /// <summary>
            /// The enum is declared as NVarChar, consistent with status being stored as its name.
            /// </summary>
            public static readonly Column<JobStatus> Status = new Column<JobStatus>("Status", SqlDbType.NVarChar);
            public static readonly Column<string> StatusMessage = new Column<string>("StatusMessage", SqlDbType.NVarChar);
            public static readonly Column<string> ErrorDetails = new Column<string>("ErrorDetails", SqlDbType.NVarChar);
            /// <summary>
            /// The property AlertsString maps to a column named "Alerts", not "AlertsString".
            /// </summary>
            public static readonly Column<string> AlertsString = new Column<string>("Alerts", SqlDbType.NVarChar);
            public static readonly Column<string> JobScopeId = new Column<string>("JobScopeId", SqlDbType.NVarChar);
            public static readonly Column<string> FailedPage = new Column<string>("FailedPage", SqlDbType.NVarChar);
            public static readonly Column<int?> ContentId = new Column<int?>("ContentId", SqlDbType.Int);
            public static readonly Column<string> CrawlStatistics = new Column<string>("CrawlStatistics", SqlDbType.NVarChar);
            public static readonly Column<DateTime?> HeartBeat = new Column<DateTime?>("HeartBeat", SqlDbType.DateTime);
            public static readonly Column<DateTime?> InitEndTime = new Column<DateTime?>("InitEndTime", SqlDbType.DateTime);
            public static readonly Column<DateTime?> CleanupStartTime = new Column<DateTime?>("CleanupStartTime", SqlDbType.DateTime);
        }

        /// <summary>
        /// Entity Framework mapping for the same table. Status is mapped through StatusString to
        /// the "Status" column, and the computed or duplicate properties are ignored so EF does not
        /// look for columns for them.
        /// </summary>
        private class JobHistoryMap : IEntityTypeConfiguration<JobHistoryItem>
        {
            public void Configure(EntityTypeBuilder<JobHistoryItem> builder)
            {
                builder.ToTable("JobHistory");
                builder.HasKey(x => x.Id);
                builder.Property(x => x.Id).HasColumnName("Id");
                builder.Property(x => x.JobId).HasColumnName("JobId");
                builder.Property(x => x.JobTitle).HasColumnName("JobTitle");
                builder.Property(x => x.CreatedAt).HasColumnName("CreatedAt");
                builder.Property(x => x.ModifiedAt).HasColumnName("ModifiedAt");
                builder.Property(x => x.StartTime).HasColumnName("StartTime");
                builder.Property(x => x.EndTime).HasColumnName("EndTime");
                builder.Property(x => x.StatusString).HasColumnName("Status");
                builder.Property(x => x.StatusMessage).HasColumnName("StatusMessage");
                builder.Property(x => x.ErrorDetails).HasColumnName("ErrorDetails");
                builder.Property(x => x.AlertsString).HasColumnName("Alerts");
                builder.Property(x => x.JobScopeId).HasColumnName("JobScopeId");
                builder.Property(x => x.FailedPage).HasColumnName("FailedPage");
                builder.Property(x => x.ContentId).HasColumnName("ContentId");
                builder.Property(x => x.CrawlStatistics).HasColumnName("CrawlStatistics");
                builder.Ignore(x => x.Status);
                builder.Ignore(x => x.NullableId);
                builder.Ignore(x => x.Alerts);
                builder.Ignore(x => x.DisplayStatus);
            }
        }
    }
}
