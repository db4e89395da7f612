/*
 * Reads, writes and deletes log entries in the logging table, through the base class's SQL mapping
 * and, for queryable access, an Entity Framework mapping. Entries can be read back by job, purged
 * for a job through LogHelper on a fresh connection, or aged out by a UTC cutoff. The log level
 * travels as text: it is written with ToString, parsed back with EnumHelper.Parse, and exposed to
 * Entity Framework through LogLevelString while the enum property is ignored.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using DorbeRex.Search.Logging;
using DorbeRex.Search.DataAccess;

namespace DorbeRex.Search.DataAccess.DbImpl
{
    internal class DbLogService : DbQueryableDalServiceBase<LogItem>, ILogService
    {
        public DbLogService(string connectionString) : base(connectionString, "logging")
        {

        }

        public override LogItem Create() => new LogItem();

        public IEnumerable<LogItem> GetByJob(int jobId)
        {
            // The job id is sent as a string, matching the NVarChar type of the JobId column.
            return GetByFilter("WHERE JobId = @jobId", new SqlParameter("@jobId", jobId.ToString()));
        }

        protected override void UpdateDataObjectFromDatabaseItem(LogItem dataObject, SqlDataReader dbItem, Dictionary<string, int> dataReaderColumns)
        {
            dataObject.NullableId = ReadColumnValue<int>(CommonColumns.Id, dbItem, dataReaderColumns);
            dataObject.CreatedAt = ReadColumnValue<System.DateTime>(CommonColumns.CreatedAt, dbItem, dataReaderColumns);
            // Parsing expects the stored text to name a LogLevel value, as written by
            // CreateColumnValuesFromDataObject below.
            dataObject.LogLevel = EnumHelper.Parse<LogLevel>(ReadColumnValue<string>(Columns.LogLevel, dbItem, dataReaderColumns));
            dataObject.Message = ReadColumnValue<string>(Columns.Message, dbItem, dataReaderColumns);
            dataObject.JobRun = ReadColumnValue<int>(Columns.JobRun, dbItem, dataReaderColumns);
            dataObject.JobId = ReadColumnValue<string>(Columns.JobId, dbItem, dataReaderColumns);
            dataObject.Source = ReadColumnValue<string>(Columns.Source, dbItem, dataReaderColumns);
            dataObject.Job = ReadColumnValue<string>(Columns.Job, dbItem, dataReaderColumns);
        }

        /// <summary>
        /// Starts from the base class's columns and appends the log columns; the level goes in as
        /// its enum name.
        /// </summary>
        protected override List<ColumnValueBase> CreateColumnValuesFromDataObject(LogItem dataObject)
        {
            var result = base.CreateColumnValuesFromDataObject(dataObject);

            result.Add(Columns.LogLevel.CreateColumnValue(dataObject.LogLevel.ToString()));
            result.Add(Columns.Message.CreateColumnValue(dataObject.Message));
            result.Add(Columns.JobRun.CreateColumnValue(dataObject.JobRun));
            result.Add(Columns.JobId.CreateColumnValue(dataObject.JobId));
            result.Add(Columns.Source.CreateColumnValue(dataObject.Source));
            result.Add(Columns.Job.CreateColumnValue(dataObject.Job));
            return result;
        }

			/// <summary>
			/// Hands a new connection built from the connection string to LogHelper, which opens
			/// it, deletes every row for the job and then closes it. Unlike Delete, this purge has
			/// no TOP limit.
			/// </summary>
			public void PurgeJobLog(int jobId)
			{
				var conn = new SqlConnection(this._connectionString);
				ILogHelper lh = new LogHelper(conn);
				lh.Purge(jobId);  
			}
			
			/// <summary>
			/// Deletes rows whose CreatedAt is earlier than the current UTC time minus maxAge; for
			/// example, maxAge of 7 days called at 12:00 UTC sets the cutoff to 12:00 UTC seven
			/// days earlier. Each run of the statement removes at most 10000 rows. Returns the row
			/// count reported by DbHelper.ExecuteBatchCommand.
			/// </summary>
			public int Delete(TimeSpan maxAge)
        {
            //db is created in utc time 
            var sql = "DELETE TOP(10000) FROM " + _tableName + " WHERE CreatedAt < @maxCreated";
			var rowsDeleted = 0;

            using (var connection = OpenConnection(this._connectionString))
            {
                var command = new SqlCommand(sql, connection);
                command.Parameters.Add("@maxCreated", SqlDbType.DateTime);
                command.Parameters["@maxCreated"].Value = System.DateTime.UtcNow.Subtract(maxAge);

                rowsDeleted = rowsDeleted + DbHelper.ExecuteBatchCommand(command);
            }

            return rowsDeleted;
        }
			
			
		/// <summary>
		/// Column names and SQL types for the raw SQL mapping; Id and CreatedAt come from
		/// CommonColumns instead.
		/// </summary>
		static class Columns
        {
            public static readonly Column<string> Job = new Column<string>("Job", SqlDbType.NVarChar);
            public static readonly Column<string> LogLevel = new Column<string>("LogLevel", SqlDbType.NVarChar);
            public static readonly Column<string> Message = new Column<string>("Message", SqlDbType.NVarChar);
            public static readonly Column<int> JobRun = new Column<int>("JobRun", SqlDbType.Int);
            public static readonly Column<string> JobId = new Column<string>("JobId", SqlDbType.NVarChar);
            public static readonly Column<string> Source = new Column<string>("Source", SqlDbType.NVarChar);      
        }

        /// <summary>
        /// Supplies the Entity Framework mapping used by the queryable base class, alongside the
        /// raw SQL mapping above.
        /// </summary>
        protected override IEntityTypeConfiguration<LogItem> CreateEntityMapping()
        {
            return new LogsMap();
        }

        private class LogsMap : IEntityTypeConfiguration<LogItem>
        {
            public void Configure(EntityTypeBuilder<LogItem> builder)
            {
                builder.ToTable("Logging");
                builder.HasKey(x => x.Id);
                builder.Property(x => x.Id).HasColumnName("Id");

                builder.Property(x => x.JobRun).HasColumnName("JobRun");
                builder.Property(x => x.Source).HasColumnName("Source");
                builder.Property(x => x.CreatedAt).HasColumnName("CreatedAt");
                builder.Property(x => x.Message).HasColumnName("Message");
                // The enum LogLevel property is ignored below, so the text column is bound to
                // LogLevelString instead.
                builder.Property(x => x.LogLevelString).HasColumnName("LogLevel");
                builder.Property(x => x.JobId).HasColumnName("JobId");

                // These properties have no columns of their own and are left out of the Entity
                // Framework model.
                builder.Ignore(x => x.NullableId);
                builder.Ignore(x => x.CreatedAtMs);
                builder.Ignore(x => x.IsNew);
                builder.Ignore(x => x.LogLevel);
            }
        }
    }
}
