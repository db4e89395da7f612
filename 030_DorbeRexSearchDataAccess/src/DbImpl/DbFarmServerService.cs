/*
 * Keeps a registry of job service instances in the JobServices table, each row holding an admin
 * URL and the UTC time of its last heartbeat. Rows become JobServiceItem objects by reading the
 * id, AdminUrl and HeartBeat columns, and are written back as the base column list plus these two
 * columns. RegisterService inserts a row only when none exists for the URL, and GetAllRunning
 * keeps only services whose heartbeat is under five seconds old. The scheduler check-in time is
 * written separately, straight into QRTZ_SCHEDULER_STATE over its own connection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DorbeRex.Search.Logging;
using Microsoft.Data.SqlClient;

namespace DorbeRex.Search.DataAccess.DbImpl
{
    internal class DbFarmServerService : DbDalServiceBase<JobServiceItem>, IFarmServerService
    {
        private static readonly ILogger logger = LogManager.GetLogger(typeof(DbFarmServerService));

        public DbFarmServerService(string connectionString)
            : base(connectionString, "JobServices")
        {
        }

        public override JobServiceItem Create()
        {
            return new JobServiceItem();
        }

        /// <summary>
        /// The id is read into NullableId, so an item built here carries the database id of its
        /// row.
        /// </summary>
        protected override void UpdateDataObjectFromDatabaseItem( JobServiceItem dataObject, SqlDataReader dbItem,
            Dictionary<string, int> dataReaderColumns )
        {
            dataObject.NullableId = ReadColumnValue<int>(CommonColumns.Id, dbItem, dataReaderColumns);
            dataObject.AdminUrl = ReadColumnValue<string>(Columns.AdminUrl, dbItem, dataReaderColumns);
            dataObject.HeartBeat = ReadColumnValue<DateTime>(Columns.HeartBeat, dbItem, dataReaderColumns);
        }


        protected override List<ColumnValueBase> CreateColumnValuesFromDataObject(JobServiceItem dataObject)
        {
            // The base list comes first so the common columns are kept, and the two JobServices
            // columns are appended after them.
            var values = base.CreateColumnValuesFromDataObject(dataObject);
            values.Add(Columns.AdminUrl.CreateColumnValue(dataObject.AdminUrl));
            values.Add(Columns.HeartBeat.CreateColumnValue(dataObject.HeartBeat));
            return values;
        }

        public void RegisterService(string adminUrl)
        {
            const string whereClause = "WHERE AdminUrl = @AdminUrl";
            // The filter text is appended to a SELECT on this table, so it must carry its own
            // WHERE keyword; the URL goes in as a parameter value, not as text.
            var isServiceEntryExists = GetByFilter(whereClause, new SqlParameter("@Adminurl", adminUrl));

            // A null or empty result both count as not registered; an existing row is left
            // unchanged, including its heartbeat.
            if (isServiceEntryExists == null || isServiceEntryExists.Count == 0)
            {
                // Only SQL error 207 is caught: the row is not saved, a warning is logged and the
                // call returns normally, while any other exception reaches the caller.
                try
                {
                    Save(new JobServiceItem()
                    {
                        AdminUrl = adminUrl,
                        HeartBeat = DateTime.UtcNow
                    });
                }
                catch (SqlException ex) when (ex.Number == 207) //Invalid column name
                {
                    logger.Warn($"[FarmServices] exception: {ex.Message} Table will be updated after db upgrade");                    
                }
            }
        }

        /// <summary>
        /// Loads every row and filters in memory, e.g. a heartbeat 4.9 s old is kept, while one
        /// exactly 5 s old is dropped because the test is strictly less than 5.
        /// </summary>
        public ICollection<JobServiceItem> GetAllRunning()
        {
            // UtcNow matches the UTC value stored by RegisterService, so the age is not skewed by
            // the local time zone.
            var currentTime = DateTime.UtcNow;

            // If service hadn't sent a heartbeat during last 5 seconds - we won't assign any task to it
            return
                GetAll()
                    .Where(service => (currentTime - service.HeartBeat).TotalSeconds < 5)
                    .ToList();
        }

        public void UpdateSchedulerCheckinTime(string schedulerInstanceName)
        {
            using (var connection = new SqlConnection(_connectionString))
            {
                connection.OpenWithRetry();
                using (
                    var cmd =
                        new SqlCommand(
                            "UPDATE QRTZ_SCHEDULER_STATE SET LAST_CHECKIN_TIME=@lastCheckinTime WHERE INSTANCE_NAME=@instanceName",
                            connection))
                {
                    // The check-in time is stored as a tick count (a long), not as a DateTime
                    // value.
                    cmd.Parameters.AddWithValue("@lastCheckinTime", DateTimeOffset.UtcNow.UtcTicks);
                    cmd.Parameters.AddWithValue("@instanceName", schedulerInstanceName);
                    cmd.ExecuteNonQuery();
                }
            }
        }

        private static class Columns
        {
            public static readonly Column<string> AdminUrl = new Column<string>("AdminUrl", System.Data.SqlDbType.NVarChar);
            public static readonly Column<DateTime> HeartBeat = new Column<DateTime>("HeartBeat", System.Data.SqlDbType.DateTime);
        }
    }
}
