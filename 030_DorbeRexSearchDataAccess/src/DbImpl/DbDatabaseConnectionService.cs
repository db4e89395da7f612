/*
 * Maps rows of the DatabaseConnections table to DatabaseConnectionItem objects and back, on top of
 * a generic base data service, by overriding its row-to-object and object-to-column mapping. Read
 * paths (Get, GetAll, GetByType) fetch through the base class and then run every returned item
 * through the password encryptor before handing it out. When a row is mapped, credentials come
 * from their own columns, or from the stored connection string if the authentication type column
 * is empty. The service also offers a one-statement check-and-stamp of LastQueueSyncTime for
 * throttling, and a duplicate check that compares server and database names.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using Microsoft.Data.SqlClient;
using DorbeRex.Search.DataAccess.EncryptorUtil;

namespace DorbeRex.Search.DataAccess.DbImpl
{
    /// <summary>
    /// Database Connection Data Service
    /// </summary>
    internal class DbDatabaseConnectionService : DbDalServiceBase<DatabaseConnectionItem>, IDatabaseConnectionService
    {
        /// <summary>
        /// One encryptor instance is created per service and shared by all read methods.
        /// </summary>
        private readonly DatabaseConnectionPasswordEncryptor encryptor;

        /// <summary>
        /// The table name passed to the base must match the table hard-coded in the UPDATE in
        /// CheckAndUpdateLastQueueSyncTime.
        /// </summary>
        public DbDatabaseConnectionService(string connectionString) : base(connectionString, "DatabaseConnections")
        {
            encryptor = new DatabaseConnectionPasswordEncryptor();
        }

        /// <summary>
        /// Returns a collection of database connection objects based on a type
        /// </summary>
        /// <param name="type">The type of the target database connection</param>
        public ICollection<DatabaseConnectionItem> GetByType(DatabaseConnectionType type)
        {
            // Type is stored as the enum name text, the same form CreateColumnValuesFromDataObject
            // writes, so the filter compares against type.ToString().
            var databaseConnectionItems = GetByFilter("WHERE Type = @type",
                new SqlParameter("@type", type.ToString()));

            foreach (var databaseConnectionItem in databaseConnectionItems)
            {
                encryptor.DecryptDatabaseConnection(databaseConnectionItem);
            }

            return databaseConnectionItems;
        }

        /// <summary>
        /// Returns a database connection object based on an Id
        /// This overrides the base method to add decryption work
        /// </summary>
        /// <param name="id">The Id of the target database connection</param>
        public override DatabaseConnectionItem Get(int id)
        {
            // The base result is passed straight to the encryptor with no null check, so the
            // behaviour for an unknown id depends on both of them.
            var databaseConnectionItem = base.Get(id);

            // Decrypt the password saved in the database
            encryptor.DecryptDatabaseConnection(databaseConnectionItem);

            return databaseConnectionItem;
        }

        /// <summary>
        /// Gets all the records from the database
        /// This overrides the base method to add decryption work
        /// </summary>
        public override ICollection<DatabaseConnectionItem> GetAll()
        {
            var databaseConnectionItems = base.GetAll();

            // Decrypt the passwords saved in the database
            foreach (var dbConnectionItem in databaseConnectionItems)
            {
                encryptor.DecryptDatabaseConnection(dbConnectionItem);
            }

            return databaseConnectionItems;
        }

        /// <summary>
        /// Throttle gate that returns true when the caller may sync now, and records that moment in
        /// the same step.
        /// </summary>
        public bool CheckAndUpdateLastQueueSyncTime(int id, int intervalInSeconds)
        {
            using (SqlConnection connection = new SqlConnection(_connectionString))
            {
                connection.OpenWithRetry();
                using (var command = connection.CreateCommand())
                {
                    // The test and the timestamp write happen in one UPDATE, so no separate read
                    // can go stale before the write. Example: with an interval of 60 and a last
                    // sync 45 seconds ago, DATEDIFF gives 45 and no row matches; at 60 or more
                    // seconds, or when never synced, the row is stamped with the current UTC time.
                    command.CommandText = "UPDATE DatabaseConnections SET LastQueueSyncTime = GETUTCDATE() WHERE Id = @Id AND (LastQueueSyncTime IS NULL OR DATEDIFF(second, LastQueueSyncTime, GETUTCDATE()) >= @IntervalInSeconds)";
                    command.Parameters.AddWithValue("@Id", id);
                    command.Parameters.AddWithValue("@IntervalInSeconds", intervalInSeconds);
                    // One affected row means the interval had passed; zero means it had not, or no
                    // row has this Id.
                    return command.ExecuteNonQuery() > 0;
                }
            }
        }

        /// <inheritdoc/>
        public override DatabaseConnectionItem Create()
        {
            return new DatabaseConnectionItem();
        }

        /// <inheritdoc />
        protected override void UpdateDataObjectFromDatabaseItem(DatabaseConnectionItem dataObject, SqlDataReader dbItem, Dictionary<string, int> dataReaderColumns)
        {
            dataObject.NullableId = ReadColumnValue(CommonColumns.Id, dbItem, dataReaderColumns);
            dataObject.CreatedAt = ReadColumnValue(CommonColumns.CreatedAt, dbItem, dataReaderColumns);
            dataObject.ModifiedAt = ReadColumnValue(CommonColumns.ModifiedAt, dbItem, dataReaderColumns);
            // Enum columns are stored as names and parsed back here, pairing with the ToString
            // calls in CreateColumnValuesFromDataObject.
            dataObject.Type = EnumHelper.Parse<DatabaseConnectionType>(ReadColumnValue(CommonColumns.Type, dbItem, dataReaderColumns));
            dataObject.DatabaseConnectionMode = EnumHelper.Parse<DatabaseConnectionMode>(ReadColumnValue(Columns.ConnectionMode, dbItem, dataReaderColumns));
            dataObject.AdvancedConnectionString = ReadColumnValue(Columns.AdvancedConnectionString, dbItem, dataReaderColumns);

            // The builder is made before Basic mode clears AdvancedConnectionString, so
            // credentials can still be drawn from the stored string below.
            var advancedConnectionStringBuilder = new SqlConnectionStringBuilder(dataObject.AdvancedConnectionString);

            if (dataObject.DatabaseConnectionMode == DatabaseConnectionMode.Basic)
            {
                dataObject.ServerName = ReadColumnValue(Columns.ServerName, dbItem, dataReaderColumns);
                dataObject.DatabaseName = ReadColumnValue(Columns.DatabaseName, dbItem, dataReaderColumns);

                // In Basic mode the target is described only by ServerName and DatabaseName, so
                // the raw string is dropped from the object.
                dataObject.AdvancedConnectionString = null;
            }

            var databaseAuthenticationType = ReadColumnValue(Columns.AuthenticationType, dbItem, dataReaderColumns);

            // An empty authentication type column means credentials live inside the stored
            // connection string and must be derived from it.
            if (String.IsNullOrEmpty(databaseAuthenticationType))
            {
                // Example: a string with User Id=u;Password=p and no Integrated Security gives
                // Impersonate with UserId u and Password p.
                dataObject.DatabaseAuthenticationType = advancedConnectionStringBuilder.IntegratedSecurity
                    ? DatabaseAuthenticationType.Service
                    : DatabaseAuthenticationType.Impersonate;
                dataObject.UserId = advancedConnectionStringBuilder.UserID;
                dataObject.Password = advancedConnectionStringBuilder.Password;

                if (dataObject.DatabaseConnectionMode == DatabaseConnectionMode.Advanced)
                {
                    // In Advanced mode the credential keys are stripped, so the string keeps only
                    // non-credential settings while UserId and Password hold the credentials
                    // separately.
                    advancedConnectionStringBuilder.Remove("Integrated Security");
                    advancedConnectionStringBuilder.Remove("User Id");
                    advancedConnectionStringBuilder.Remove("Password");

                    dataObject.AdvancedConnectionString = advancedConnectionStringBuilder.ToString();
                }
            }
            else
            {
                // Otherwise the dedicated columns are the source of truth and the stored string is
                // left unchanged.
                dataObject.DatabaseAuthenticationType = EnumHelper.Parse<DatabaseAuthenticationType>(databaseAuthenticationType);
                dataObject.UserId = ReadColumnValue(Columns.UserId, dbItem, dataReaderColumns);
                dataObject.Password = ReadColumnValue(Columns.Password, dbItem, dataReaderColumns);
            }
        }

        /// <inheritdoc />
        protected override List<ColumnValueBase> CreateColumnValuesFromDataObject(DatabaseConnectionItem item)
        {
            var columnValues = new[]
            {
                CommonColumns.Type.CreateColumnValue(item.Type.ToString()),
                Columns.ConnectionMode.CreateColumnValue(item.DatabaseConnectionMode.ToString()),
                Columns.AdvancedConnectionString.CreateColumnValue(item.AdvancedConnectionString),
                Columns.AuthenticationType.CreateColumnValue(item.DatabaseAuthenticationType.ToString()),
                Columns.UserId.CreateColumnValue(item.UserId),
                Columns.Password.CreateColumnValue(item.Password),
                Columns.ServerName.CreateColumnValue(item.ServerName),
                Columns.DatabaseName.CreateColumnValue(item.DatabaseName),
            };

            // Base columns come first and this type's columns are appended after them.
            var columnsFromBase = base.CreateColumnValuesFromDataObject(item);
            columnsFromBase.AddRange(columnValues);

            return columnsFromBase;
        }

        /// <inheritdoc/>
        public string GetDefaultConnectionString()
        {
            // Returns the connection string this service itself was built with, not one of the
            // stored items.
            return _connectionString;
        }

        /// <summary>
        /// Check if this database connection item is already existed in database
        /// </summary>
        /// <param name="item">Database Connection Item</param>
        public bool CheckDatabaseConnectionItemsExists(DatabaseConnectionItem item)
        {
            // The new item's connection is opened once; stored connections are compared by their
            // parsed connection strings, so stored servers need not be reachable.
            using (SqlConnection connection = OpenConnection(item.ConnectionString))
            {
                // Only the new item's string is parsed once, outside the loop.
                var itemBuilder = new SqlConnectionStringBuilder(item.ConnectionString);
                // GetAll runs the full read path, including the encryptor, on every call.
                foreach (var dbItem in GetAll())
                {
                    // When an existing item is being edited, its own stored row is skipped so it
                    // does not match itself.
                    if (!item.IsNew && item.Id == dbItem.Id)
                    {
                        continue;
                    }

                    var dbBuilder = new SqlConnectionStringBuilder(dbItem.ConnectionString);
                    {
                        // Matching uses the data source and database parsed from the connection
                        // strings rather than the raw text, so differently written keys for the
                        // same target still match.
                        if (dbBuilder.DataSource == itemBuilder.DataSource && 
                            dbBuilder.InitialCatalog == itemBuilder.InitialCatalog)
                        {
                            // As a side effect the match's Id is written into the caller's item,
                            // and the search stops at the first match.
                            item.Id = dbItem.Id;
                            return true;
                        }
                    }
                }
            }

            // Reached when no other stored row has the same data source and initial catalog,
            // including when the table is empty.
            return false;
        }

        /// <summary>
        /// Contains columns for database entity
        /// </summary>
        private static class Columns
        {
            public static readonly Column<string> AdvancedConnectionString = new Column<string>("AdvancedConnectionString", SqlDbType.NVarChar);
            /// <summary>
            /// Database column names differ from the property names here: ConnectionMode maps to
            /// DBConnMode, and AuthenticationType to DBAuthenticationType.
            /// </summary>
            public static readonly Column<string> ConnectionMode = new Column<string>("DBConnMode", SqlDbType.NVarChar);
            public static readonly Column<string> AuthenticationType = new Column<string>("DBAuthenticationType", SqlDbType.NVarChar);
            public static readonly Column<string> UserId = new Column<string>("UserId", SqlDbType.NVarChar);
            public static readonly Column<string> Password = new Column<string>("Password", SqlDbType.NVarChar);
            public static readonly Column<string> ServerName = new Column<string>("ServerName", SqlDbType.NVarChar);
            public static readonly Column<string> DatabaseName = new Column<string>("DatabaseName", SqlDbType.NVarChar);
        }
    }
}
