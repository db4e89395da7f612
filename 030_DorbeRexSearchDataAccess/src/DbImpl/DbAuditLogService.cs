/*
 * Stores and reads audit entries in the AuditLog table on top of DbDalServiceBase. LogAction turns
 * the old object, the new object and the request object into hashed JSON through AuditSanitizer.
 * It can also compute a difference string, stamps the current UTC time and passes the item to the
 * inherited Save. The two overrides map an item to column values for writing and fill an item back
 * from a reader row. Delete removes rows older than a given age with one parameterized statement.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Text;
using Microsoft.Data.SqlClient;
using Polly;
using DorbeRex.Search.DataAccess.AuditLogging;

namespace DorbeRex.Search.DataAccess.DbImpl
{
    public class DbAuditLogService : DbDalServiceBase<AuditLogItem>, IAuditLogService
    {
        /// <summary>
        /// Column descriptors for the audit fields; each pairs a column name with its SQL type and
        /// builds the value to write.
        /// </summary>
        private static class Columns
        {
            public static readonly Column<string> Action = 
                new Column<string>("Action", SqlDbType.NVarChar);
            public static readonly Column<string> OldValues = 
                new Column<string>("OldValues", SqlDbType.NVarChar);
            public static readonly Column<string> NewValues = 
                new Column<string>("NewValues", SqlDbType.NVarChar);
            public static readonly Column<string> RequestPayload =
                new Column<string>("RequestPayload", SqlDbType.NVarChar);
            public static readonly Column<string> Differences = 
                new Column<string>("Differences", SqlDbType.NVarChar);
            public static readonly Column<string> Description = 
                new Column<string>("Description", SqlDbType.NVarChar);
            public static readonly Column<string> ApiRoute =
                new Column<string>("ApiRoute", SqlDbType.NVarChar);
            public static readonly Column<string> ChangedBy =
                new Column<string>("ChangedBy", SqlDbType.NVarChar);
            /// <summary>
            /// ChangedAt is the only non-text column and holds the UTC time set by LogAction, which
            /// Delete compares against.
            /// </summary>
            public static readonly Column<DateTime> ChangedAt = 
                new Column<DateTime>("ChangedAt", SqlDbType.DateTime);
        }
        
        /// <summary>
        /// Fixes the table name to AuditLog and passes the connection string through to the base
        /// class.
        /// </summary>
        public DbAuditLogService(string connectionString)
            : base(connectionString, "AuditLog")
        {
        }

        public override AuditLogItem Create()
        {
            return new AuditLogItem();
        }

        /// <summary>
        /// Returns the summed count from the delete. For example, with maxAge of 30 days run at
        /// noon UTC, it removes every row whose ChangedAt is earlier than noon UTC thirty days
        /// before. Any failure surfaces as ApplicationException.
        /// </summary>
        public int Delete(TimeSpan maxAge)
        {
            string sql = @"
                DELETE FROM AuditLog
                WHERE ChangedAt < @maxCreated;
            ";
            int deleteCount = 0;
            try
            {
                using (SqlConnection connection = OpenConnection(_connectionString))
                {
                    
                    SqlCommand command = new SqlCommand(sql, connection);
                    command.Parameters.Add("@maxCreated", SqlDbType.DateTime);
                    // The cutoff is taken in UTC because LogAction writes ChangedAt in UTC, so
                    // both sides of the comparison use the same clock.
                    command.Parameters["@maxCreated"].Value = DateTime.UtcNow.Subtract(maxAge);
                    
                    deleteCount += DbHelper.ExecuteBatchCommand(command);
                }
            }
            catch (SqlException ex)
            {
                // The message gives the age in days, for example 30 for a 30-day TimeSpan, and
                // keeps the SqlException as the inner exception.
                throw new ApplicationException(
                    $"Database error during cascade delete for records older than {maxAge.TotalDays} days: {ex.Message}", 
                    ex);
            }
            catch (Exception ex)
            {
                // Catches every other failure; the ApplicationException thrown by the SqlException
                // handler above is not caught again here.
                throw new ApplicationException("Unexpected error during cascade delete operation: " + ex.Message, ex);
            }
            return deleteCount;
        }

        /// <summary>
        /// Builds and saves one audit entry. A null old, new or payload object is stored as null,
        /// not as JSON. An omitted apiRoute or description is saved as an empty string.
        /// </summary>
        public void LogAction(string action, object oldObject, object newObject,
            object requestPayload, string user, string apiRoute = "", string description="", bool calculculateDifferences = false)
        {

            var oldValues = oldObject != null ? AuditSanitizer.ToHashedJson(oldObject) : null;
            var newValues = newObject != null ? AuditSanitizer.ToHashedJson(newObject) : null;
            var requestPayloadValues = requestPayload != null ? AuditSanitizer.ToHashedJson(requestPayload) : null;
            // Differences stays an empty string unless requested, and the diff compares the
            // already hashed JSON, not the raw objects.
            var differences = "";
            if (calculculateDifferences)
            {
                differences = JsonAuditHelper.GetDifferencesAsString(oldValues, newValues);
            }

            var item = new AuditLogItem
            {
                Action = action,
                OldValues = oldValues,
                NewValues = newValues,
                RequestPayload = requestPayloadValues,
                Differences = differences,
                ChangedBy = user,
                Description = description,
                ApiRoute = apiRoute,
                ChangedAt = DateTime.UtcNow
            };

            // Persists the entry through the inherited Save.
            this.Save(item);
        }

        /// <summary>
        /// Takes the base class's column values and appends the nine audit columns in a fixed
        /// order.
        /// </summary>
        protected override List<ColumnValueBase> CreateColumnValuesFromDataObject(AuditLogItem dataObject)
        {
            var columnValues = base.CreateColumnValuesFromDataObject(dataObject);

            columnValues.Add(Columns.Action.CreateColumnValue(dataObject.Action));
            columnValues.Add(Columns.OldValues.CreateColumnValue(dataObject.OldValues));
            columnValues.Add(Columns.NewValues.CreateColumnValue(dataObject.NewValues));
            columnValues.Add(Columns.Differences.CreateColumnValue(dataObject.Differences));
            columnValues.Add(Columns.RequestPayload.CreateColumnValue(dataObject.RequestPayload));
            columnValues.Add(Columns.ChangedBy.CreateColumnValue(dataObject.ChangedBy));
            columnValues.Add(Columns.Description.CreateColumnValue(dataObject.Description));
            columnValues.Add(Columns.ApiRoute.CreateColumnValue(dataObject.ApiRoute));
            columnValues.Add(Columns.ChangedAt.CreateColumnValue(dataObject.ChangedAt));

            return columnValues;
        }

        /// <summary>
        /// Maps a reader row through the name-to-ordinal dictionary. Action, ChangedBy and
        /// ChangedAt are read without a DBNull check, so those columns must hold values. The other
        /// text columns turn NULL into null.
        /// </summary>
        protected override void UpdateDataObjectFromDatabaseItem(AuditLogItem dataObject, SqlDataReader reader, Dictionary<string, int> columns)
        {
            // Every lookup in columns needs its key present, or the dictionary throws
            // KeyNotFoundException.
            dataObject.Id = reader.GetInt32(columns["Id"]);
            dataObject.Action = reader.GetString(columns["Action"]);
            dataObject.OldValues = reader.IsDBNull(columns["OldValues"]) ? null : reader.GetString(columns["OldValues"]);
            dataObject.NewValues = reader.IsDBNull(columns["NewValues"]) ? null : reader.GetString(columns["NewValues"]);
            dataObject.Differences = reader.IsDBNull(columns["Differences"]) ? null : reader.GetString(columns["Differences"]);
            dataObject.RequestPayload = reader.IsDBNull(columns["RequestPayload"]) ? null : reader.GetString(columns["RequestPayload"]);
            dataObject.Description = reader.IsDBNull(columns["Description"]) ? null : reader.GetString(columns["Description"]);
            dataObject.ApiRoute = reader.IsDBNull(columns["ApiRoute"]) ? null : reader.GetString(columns["ApiRoute"]);
            dataObject.ChangedBy = reader.GetString(columns["ChangedBy"]);
            dataObject.ChangedAt = reader.GetDateTime(columns["ChangedAt"]);
        }
    }
}
