/*
 * Reads and writes datastore rows of the Datastores table through the queryable base class.
 * CreateColumnValuesFromDataObject turns an item into column values for writes, and
 * UpdateDataObjectFromDatabaseItem fills an item from one reader row. Both take their column names
 * and SQL types from the Columns class. Filtered reads, updates and deletes go through the base
 * GetByFilter, UpdateByFilter and DeleteByFilter helpers with SQL parameters. Two methods open
 * their own connection instead: one runs a raw UPDATE on an items table, and the other calls a
 * stored procedure that copies datastores between connections.
 */
using Microsoft.EntityFrameworkCore;
using System.Collections.Generic;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Microsoft.Data.SqlClient;
using System.Data;
using System;

namespace DorbeRex.Search.DataAccess.DbImpl
{
    internal class DbDatastoreService : DbQueryableDalServiceBase<DatastoreItem>, IMailboxService
    {
        public DbDatastoreService(string connectionString) : base(connectionString, "Datastores")
        {
        }

        /// <summary>
        /// Each field pairs a column name with its SqlDbType, and both the write and the read
        /// mapping use these, so a change here affects both directions.
        /// </summary>
        private static class Columns
        {
            public static readonly Column<int> ConnectionId = new Column<int>("ConnectionId", SqlDbType.Int);
            public static readonly Column<string> SourceId = new Column<string>("SourceId", SqlDbType.NVarChar);
            public static readonly Column<string> Url = new Column<string>("Url", SqlDbType.NVarChar);
            public static readonly Column<string> Description = new Column<string>("Description", SqlDbType.NVarChar);
            public static readonly Column<string> ContentOwner = new Column<string>("ContentOwner", SqlDbType.NVarChar);
            public static readonly Column<string> ContentOwnerSid = new Column<string>("ContentOwnerSid", SqlDbType.NVarChar);
            public static readonly Column<bool> IsActive = new Column<bool>("IsActive", SqlDbType.Bit);
            public static readonly Column<bool> IsValid = new Column<bool>("IsValid", SqlDbType.Bit);
            public static readonly Column<DateTime> SynchronizedAt = new Column<DateTime>("SynchronizedAt", SqlDbType.DateTime);
            public static readonly Column<string> Alerts = new Column<string>("Alerts", SqlDbType.NVarChar);
        }

        public override DatastoreItem Create()
        {
            return new DatastoreItem();
        }

        public ICollection<DatastoreItem> GetMailboxesByConnectionId(int connectionId)
        {
            return GetByFilter("WHERE ConnectionId = @connectionId", new SqlParameter("@connectionId", connectionId));
        }

        public void ToggleDatastoresActiveStatus(bool activate, int connectionId)
        {
            // UpdateByFilter gets a map from column name to parameter name, and the values come
            // from the parameters passed with it.
            var columnValues = new Dictionary<string, string>();
            columnValues.Add("IsActive", "@isActive");
            var param1 = new SqlParameter("@isActive", activate);
            var param2 = new SqlParameter("@connectionId", connectionId);
            // For example, activate false and connectionId 7 sets IsActive to false on every
            // Datastores row whose ConnectionId is 7.
            UpdateByFilter(columnValues, $"WHERE ConnectionId = @connectionId", param1, param2);
        }

        public void DeleteByConnectionId(int connectionId)
        {
            // Removes every datastore row of the connection, not a single datastore.
            DeleteByFilter("WHERE ConnectionId = @connectionId", new SqlParameter("@connectionId", connectionId));
        }

        public ICollection<DatastoreItem> GeChangesByConnectionId(int connectionId, DateTime modifiedDate)
        {
            // The comparison is strict, so a row whose ModifiedAt equals modifiedDate is not
            // returned.
            return GetByFilter("WHERE ConnectionId = @connectionId and ModifiedAt > @modifiedAt", new SqlParameter("@connectionId", connectionId), new SqlParameter("@modifiedAt", modifiedDate));
        }

        #region DbDalServiceBase Implementation

        protected override List<ColumnValueBase> CreateColumnValuesFromDataObject(DatastoreItem dataObject)
        {
            // The base list comes first. Only the item-specific columns are added after it, and
            // Id, CreatedAt and ModifiedAt are not added in this override.
            var columnValues = base.CreateColumnValuesFromDataObject(dataObject);
            columnValues.Add(Columns.ConnectionId.CreateColumnValue(dataObject.ConnectionId));
            columnValues.Add(CommonColumns.Title.CreateColumnValue(dataObject.Title));
            columnValues.Add(Columns.Description.CreateColumnValue(dataObject.Description));
            columnValues.Add(Columns.SourceId.CreateColumnValue(dataObject.SourceId));
            columnValues.Add(Columns.Url.CreateColumnValue(dataObject.Url));
            columnValues.Add(Columns.ContentOwner.CreateColumnValue(dataObject.ContentOwner));
            columnValues.Add(Columns.ContentOwnerSid.CreateColumnValue(dataObject.ContentOwnerSid));
            // The property LastSynchronized is stored in the column SynchronizedAt. The read below
            // and the EF map use the same pairing.
            columnValues.Add(Columns.SynchronizedAt.CreateColumnValue(dataObject.LastSynchronized));
            columnValues.Add(Columns.IsValid.CreateColumnValue(dataObject.IsValid));
            columnValues.Add(Columns.Alerts.CreateColumnValue(dataObject.Alerts));
            columnValues.Add(Columns.IsActive.CreateColumnValue(dataObject.IsActive));
            return columnValues;
        }

        protected override void UpdateDataObjectFromDatabaseItem(DatastoreItem dataObject, SqlDataReader dbItem, Dictionary<string, int> dataReaderColumns)
        {
            // The Id column fills NullableId rather than Id. The EF map does the reverse: it maps
            // Id and ignores NullableId.
            dataObject.NullableId = ReadColumnValue(CommonColumns.Id, dbItem, dataReaderColumns);
            dataObject.ConnectionId = ReadColumnValue(Columns.ConnectionId, dbItem, dataReaderColumns);
            dataObject.Title = ReadColumnValue(CommonColumns.Title, dbItem, dataReaderColumns);
            dataObject.CreatedAt = ReadColumnValue(CommonColumns.CreatedAt, dbItem, dataReaderColumns);
            dataObject.ModifiedAt = ReadColumnValue(CommonColumns.ModifiedAt, dbItem, dataReaderColumns);
            dataObject.Description = ReadColumnValue(Columns.Description, dbItem, dataReaderColumns);
            dataObject.SourceId = ReadColumnValue(Columns.SourceId, dbItem, dataReaderColumns);
            dataObject.Url = ReadColumnValue(Columns.Url, dbItem, dataReaderColumns);
            dataObject.ContentOwner = ReadColumnValue(Columns.ContentOwner, dbItem, dataReaderColumns);
            dataObject.ContentOwnerSid = ReadColumnValue(Columns.ContentOwnerSid, dbItem, dataReaderColumns);
            dataObject.LastSynchronized = ReadColumnValue(Columns.SynchronizedAt, dbItem, dataReaderColumns);
            dataObject.IsValid = ReadColumnValue(Columns.IsValid, dbItem, dataReaderColumns);
            dataObject.Alerts = ReadColumnValue(Columns.Alerts, dbItem, dataReaderColumns);
            dataObject.IsActive = ReadColumnValue(Columns.IsActive, dbItem, dataReaderColumns);
        }

        protected override IEntityTypeConfiguration<DatastoreItem> CreateEntityMapping()
            => new DatastoresMap();

        #endregion

        public void SetDatastoreForRecrawl(string datastoreId, string uniqueHash, IEnumerable<int> contentSourceIds, IEnumerable<int> destinationIds)
        {
            // The id lists become comma-separated text, so [3, 5] gives "3,5" and [1] gives "1".
            string contentSourceString = string.Join(",", contentSourceIds);
            string destinationString = string.Join(",", destinationIds);
            // Skips the base helpers and opens a connection of its own from _connectionString. The
            // using blocks dispose the connection and the command.
            using (var conn = new SqlConnection(_connectionString))
            {
                conn.Open();
                using (var updateCommand = new SqlCommand() { Connection = conn })
                {
                    // Only failedPage is changed, set to 0, and only on folder rows that match
                    // every condition below.
                    updateCommand.CommandText = @"UPDATE items
                        SET failedPage = 0
                        FROM items
                        WHERE folderid = @datastoreId
                        AND uniqueHash = @uniqueHash
                        AND folderParent = '077848D78FCFF655CEBBD7C47DEE592F' 
                        AND dest_id IN ({0})
                        AND contentId IN ({1})
                        AND foldersubid = ''                       
                        AND isFolder = 1
                        AND deleted = 0";

                    // The argument order matters: the destination ids fill {0} (dest_id) and the
                    // content source ids fill {1} (contentId).
                    updateCommand.CommandText = string.Format(updateCommand.CommandText, destinationString, contentSourceString);
                    updateCommand.Parameters.AddWithValue("@datastoreId", datastoreId);
                    // uniqueHash is sent as VarChar of length 50, while AddWithValue above infers
                    // the type of datastoreId from the string.
                    updateCommand.Parameters.Add("@uniqueHash", System.Data.SqlDbType.VarChar, 50).Value = uniqueHash;
                    updateCommand.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// The copying happens inside the stored procedure. This method passes only the original
        /// and cloned connection ids.
        /// </summary>
        public void CloneConnectionDatastores(int originalConnectionId, int clonedConnectionId)
        {
            using (var conn = new SqlConnection(_connectionString))
            {
                conn.OpenWithRetry();
                using (var cmd = new SqlCommand
                {
                    CommandText = "dbo.CopyDatastoresToClonedConnection",
                    CommandType = System.Data.CommandType.StoredProcedure,
                    Connection = conn
                })
                {
                    cmd.Parameters.Add(new SqlParameter("@originalId", originalConnectionId));
                    cmd.Parameters.Add(new SqlParameter("@clonedId", clonedConnectionId));
                    int result = cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// An EF mapping to the Datastores table with key Id. Property and column names match
        /// except for LastSynchronized, which maps to SynchronizedAt.
        /// </summary>
        private class DatastoresMap : IEntityTypeConfiguration<DatastoreItem>
        {
            public void Configure(EntityTypeBuilder<DatastoreItem> builder)
            {
                builder.ToTable("Datastores");
                builder.HasKey(x => x.Id);
                builder.Property(x => x.Id).HasColumnName("Id");
                builder.Property(x => x.ConnectionId).HasColumnName("ConnectionId");
                builder.Property(x => x.Title).HasColumnName("Title");
                builder.Property(x => x.CreatedAt).HasColumnName("CreatedAt");
                builder.Property(x => x.ModifiedAt).HasColumnName("ModifiedAt");
                builder.Property(x => x.Description).HasColumnName("Description");
                builder.Property(x => x.SourceId).HasColumnName("SourceId");
                builder.Property(x => x.Url).HasColumnName("Url");
                builder.Property(x => x.ContentOwner).HasColumnName("ContentOwner");
                builder.Property(x => x.ContentOwnerSid).HasColumnName("ContentOwnerSid");
                builder.Property(x => x.LastSynchronized).HasColumnName("SynchronizedAt");
                builder.Property(x => x.IsValid).HasColumnName("IsValid");
                builder.Property(x => x.Alerts).HasColumnName("Alerts");
                builder.Property(x => x.IsActive).HasColumnName("IsActive");
                // MailboxType and NullableId have no columns. Ignoring them keeps EF from
                // expecting them in the table.
                builder.Ignore(x => x.MailboxType);
                builder.Ignore(x => x.NullableId);
            }
        }
    }
}
