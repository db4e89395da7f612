/*
 * Moves destination records between the "Destinations" SQL table and DestinationItem objects.
 * Writes go through CreateColumnValuesFromDataObject, which appends this table's column values to
 * those of the base class. Reads go through UpdateDataObjectFromDatabaseItem, which fills an item
 * from one SqlDataReader row using a map of column names to ordinals. Structured properties are
 * stored as serialized text, timestamps as UTC and durations as seconds. The lookup methods query
 * through the base filter helpers, and a separate Entity Framework Core mapping exposes only Id,
 * Title and LastSynchronized.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using DorbeRex.Search.Service.Interfaces;

namespace DorbeRex.Search.DataAccess.DbImpl
{
    internal class DbDestinationService : DbQueryableDalServiceBase<DestinationItem>, IDestinationService
    {
        /// <summary>
        /// Descriptors for the columns specific to this table, each pairing a column name with its
        /// SqlDbType. Id, Title, CreatedAt and ModifiedAt come from CommonColumns instead.
        /// SecurityModel is typed as DestinationSecurityModel but declared as NVarChar, so its
        /// conversion to and from text is left to Column.
        /// </summary>
        private static class Columns
        {
            public static readonly Column<System.DateTime?> LastSynchronized = new Column<System.DateTime?>("LastSynchronized", SqlDbType.DateTime);
            public static readonly Column<int> SyncId = new Column<int>("SyncId", SqlDbType.Int);
            /// <summary>
            /// Holds seconds as a double, because the write path stores TimeSpan.TotalSeconds
            /// rather than ticks.
            /// </summary>
            public static readonly Column<double?> LastSyncDuration = new Column<double?>("LastSyncDuration", SqlDbType.Decimal);
            public static readonly Column<string> Handler = new Column<string>("Handler", SqlDbType.NVarChar);
            public static readonly Column<string> CustomParameterValues = new Column<string>("CustomParameterValues", SqlDbType.NVarChar);
            public static readonly Column<string> TargetSystemAuthData = new Column<string>("TargetSystemAuthData", SqlDbType.NVarChar);

            public static readonly Column<int> MaxSyncThreads = new Column<int>("MaxSyncThreads", SqlDbType.Int);
            public static readonly Column<string> IncludedFileExtensions = new Column<string>("IncludedFileExtensions", SqlDbType.NVarChar);
            public static readonly Column<string> ExcludedFileExtensions = new Column<string>("ExcludedFileExtensions", SqlDbType.NVarChar);
            public static readonly Column<bool> AllowItemsWithNoExtension = new Column<bool>("AllowItemsWithNoExtension", SqlDbType.Bit);
            public static readonly Column<DestinationSecurityModel> SecurityModel = new Column<DestinationSecurityModel>("SecurityModel", SqlDbType.NVarChar);
            public static readonly Column<string> LastSyncStatus = new Column<string>("LastSyncStatus", SqlDbType.NVarChar);
        }

        /// <summary>
        /// The table name passed here matches the one given to ToTable in DestinationMap, so the
        /// SQL path and the EF path address the same table.
        /// </summary>
        public DbDestinationService(string connectionString) : base(connectionString, "Destinations") { }

        public override DestinationItem Create()
        {
            return new DestinationItem();
        }

        protected override List<ColumnValueBase> CreateColumnValuesFromDataObject(DestinationItem dataObject)
        {
            // Title is checked before any columns are built. An empty string raises the same
            // ArgumentNullException as null.
            if (string.IsNullOrEmpty(dataObject.Title))
            {
                throw new System.ArgumentNullException("Title", "Cannot insert null Title");
            }

            // Starts from the base class's column list and appends this table's values to it.
            var columns = base.CreateColumnValuesFromDataObject(dataObject);
            columns.Add(CommonColumns.Title.CreateColumnValue(dataObject.Title));

            // LastSynchronized and LastSyncDuration are added only when they have values. When
            // null, they are left out of the list rather than written as null.
            if (dataObject.LastSynchronized.HasValue)
            {
                columns.Add(Columns.LastSynchronized.CreateColumnValue(dataObject.LastSynchronized.Value.ToUniversalTime()));
            }
            columns.Add(Columns.SyncId.CreateColumnValue(dataObject.SyncId));
            // A duration of 1 minute 30.5 seconds is stored as 90.5.
            if (dataObject.LastSyncDuration.HasValue) columns.Add(Columns.LastSyncDuration.CreateColumnValue(dataObject.LastSyncDuration.Value.TotalSeconds));
            columns.Add(Columns.Handler.CreateColumnValue(dataObject.Handler));
            // Both dictionary-like properties are stored as serialized text. The read side
            // deserializes them only when the text is non-empty.
            columns.Add(Columns.CustomParameterValues.CreateColumnValue(DbHelper.SerializeProperty(dataObject.CustomParameterValues)));
            columns.Add(Columns.TargetSystemAuthData.CreateColumnValue(DbHelper.SerializeProperty(dataObject.TargetSystemAuthData)));

            columns.Add(Columns.MaxSyncThreads.CreateColumnValue(dataObject.MaxSyncThreads));
            columns.Add(Columns.IncludedFileExtensions.CreateColumnValue(dataObject.IncludedFileExtensions));
            columns.Add(Columns.ExcludedFileExtensions.CreateColumnValue(dataObject.ExcludedFileExtensions));
            columns.Add(Columns.AllowItemsWithNoExtension.CreateColumnValue(dataObject.AllowItemsWithNoExtension));
            columns.Add(Columns.SecurityModel.CreateColumnValue(dataObject.SecurityModel));
            columns.Add(Columns.LastSyncStatus.CreateColumnValue(dataObject.LastSyncStatus));

            return columns;
        }

        protected override void UpdateDataObjectFromDatabaseItem(DestinationItem dataObject, SqlDataReader dbItem, Dictionary<string, int> dataReaderColumns)
        {
            // The Id column fills NullableId, not Id. NullableId is ignored by the EF mapping
            // below.
            dataObject.NullableId = ReadColumnValue(CommonColumns.Id, dbItem, dataReaderColumns);
            dataObject.Title = ReadColumnValue(CommonColumns.Title, dbItem, dataReaderColumns);
            dataObject.CreatedAt = ReadColumnValue(CommonColumns.CreatedAt, dbItem, dataReaderColumns);
            dataObject.ModifiedAt = ReadColumnValue(CommonColumns.ModifiedAt, dbItem, dataReaderColumns);
            dataObject.Handler = ReadColumnValue(Columns.Handler, dbItem, dataReaderColumns);
            var authData = ReadColumnValue(Columns.TargetSystemAuthData, dbItem, dataReaderColumns);
            // When the stored text is null or empty, TargetSystemAuthData keeps whatever value the
            // item already had instead of being cleared.
            if (!string.IsNullOrEmpty(authData)) dataObject.TargetSystemAuthData = DbHelper.DeserializeProperty<LoginInformation>(authData);
            var customValues = ReadColumnValue(Columns.CustomParameterValues, dbItem, dataReaderColumns);
            if (!string.IsNullOrEmpty(customValues)) dataObject.CustomParameterValues = DbHelper.DeserializeProperty<Dictionary<string, object>>(customValues);
            var lastSynchronized = ReadColumnValue(Columns.LastSynchronized, dbItem, dataReaderColumns);
            // SpecifyKind marks the stored value as UTC without shifting it, which mirrors the
            // ToUniversalTime call on write.
            dataObject.LastSynchronized = lastSynchronized.HasValue ? System.DateTime.SpecifyKind(lastSynchronized.Value, System.DateTimeKind.Utc) : (System.DateTime?)null;
            dataObject.SyncId = ReadColumnValue(Columns.SyncId, dbItem, dataReaderColumns);
            // Convert.ToInt64 rounds the stored seconds to the nearest whole number, with halves
            // going to even: 90.5 becomes 90 and 91.5 becomes 92. The result is then scaled by
            // TicksPerSecond, so fractional seconds are lost. If the read yields null,
            // Convert.ToInt64 returns 0 and the duration becomes TimeSpan.Zero.
            dataObject.LastSyncDuration = new System.TimeSpan(System.Convert.ToInt64((object)ReadColumnValue(Columns.LastSyncDuration, dbItem, dataReaderColumns)) * System.TimeSpan.TicksPerSecond);

            dataObject.MaxSyncThreads = ReadColumnValue(Columns.MaxSyncThreads, dbItem, dataReaderColumns);
            dataObject.IncludedFileExtensions = ReadColumnValue(Columns.IncludedFileExtensions, dbItem, dataReaderColumns);
            dataObject.SecurityModel = ReadColumnValue(Columns.SecurityModel, dbItem, dataReaderColumns);
            dataObject.ExcludedFileExtensions = ReadColumnValue(Columns.ExcludedFileExtensions, dbItem, dataReaderColumns);
            dataObject.AllowItemsWithNoExtension = ReadColumnValue(Columns.AllowItemsWithNoExtension, dbItem, dataReaderColumns);
            dataObject.LastSyncStatus = ReadColumnValue(Columns.LastSyncStatus, dbItem, dataReaderColumns);
        }


        /// <summary>
        /// A null title is sent as an empty string. Because inserts reject empty titles, this
        /// matches no row written through this class. FirstOrDefault returns null when nothing
        /// matches, and the first row when several share the title.
        /// </summary>
        public DestinationItem GetByTitle(string title)
        {
            string filter = "WHERE Title = @Title";
            return GetByFilter(filter, new SqlParameter("@Title", (object)title ?? string.Empty)).FirstOrDefault();
        }

        /// <summary>
        /// The empty filter selects every row, but only Id and ModifiedAt are fetched. ToDictionary
        /// throws if two rows share an Id.
        /// </summary>
        public Dictionary<int, System.DateTime> GetModifiedDates()
        {
            return GetSelectedColumnsByFilter(new string[] { CommonColumns.Id.Name, CommonColumns.ModifiedAt.Name }, "")
                .ToDictionary(x => x.Id, x => x.ModifiedAt);
        }

        /// <summary>
        /// Fetches only Id and MaxSyncThreads for every row. Dictionary.Add throws on a duplicate
        /// Id, just as ToDictionary does above.
        /// </summary>
        public Dictionary<int, int> GetMaxSyncThreads()
        {
            var dic = new Dictionary<int, int>();
            foreach (var dest in GetSelectedColumnsByFilter(new string[] { CommonColumns.Id.Name, Columns.MaxSyncThreads.Name }, ""))
            {
                dic.Add(dest.Id, dest.MaxSyncThreads);
            }
            return dic;
        }

        /// <summary>
        /// Supplies the EF Core mapping the base class uses for queryable access. The reader and
        /// writer above do not depend on it.
        /// </summary>
        protected override IEntityTypeConfiguration<DestinationItem> CreateEntityMapping()
        {
            return new DestinationMap();
        }

        /// <summary>
        /// Maps only Id, Title and LastSynchronized to columns. Every other property is ignored, so
        /// EF does not expect columns for them and does not infer relationships from them.
        /// </summary>
        private class DestinationMap : IEntityTypeConfiguration<DestinationItem>
        {
            public void Configure(EntityTypeBuilder<DestinationItem> builder)
            {
                builder.ToTable("Destinations");
                // Id is the EF key, while the reader fills NullableId, so the two access paths
                // populate different properties from the same column.
                builder.HasKey(x => x.Id);
                builder.Property(x => x.Id).HasColumnName("Id");
                builder.Property(x => x.Title).HasColumnName("Title");
                builder.Property(x => x.LastSynchronized).HasColumnName("LastSynchronized");

                // Properties left unignored here would be treated as mapped columns by EF. Adding
                // a property to DestinationItem without an Ignore or a Property entry here will
                // therefore change the model EF builds.
                builder.Ignore(x => x.NullableId);
                builder.Ignore(x => x.LastSyncDuration);
                builder.Ignore(x => x.SyncId);
                builder.Ignore(x => x.AdminServer);
                builder.Ignore(x => x.Collection);
                builder.Ignore(x => x.ContentLastUpdateTime);
                builder.Ignore(x => x.ContentServer);
                builder.Ignore(x => x.CreatedAt);
                builder.Ignore(x => x.CustomBool1);
                builder.Ignore(x => x.CustomNumber1);
                builder.Ignore(x => x.CustomParameterValues);
                builder.Ignore(x => x.CustomText3);
                builder.Ignore(x => x.TargetSystemAuthData);
                builder.Ignore(x => x.DomainScope);
                builder.Ignore(x => x.FileContentType);
                builder.Ignore(x => x.FolderMappedField);
                builder.Ignore(x => x.Handler);
                builder.Ignore(x => x.AllowItemsWithNoExtension);
                builder.Ignore(x => x.IncludedFileExtensions);
                builder.Ignore(x => x.ExcludedFileExtensions);
                builder.Ignore(x => x.IsDocLibrary);
                builder.Ignore(x => x.LastSyncStatus);
                builder.Ignore(x => x.LastSyncStart);
                builder.Ignore(x => x.MaxSyncThreads);
                builder.Ignore(x => x.ModifiedAt);
                builder.Ignore(x => x.RetryCount);
                builder.Ignore(x => x.SPOwnerRole);
                builder.Ignore(x => x.SPReadRole);
                builder.Ignore(x => x.SecurityModel);
                builder.Ignore(x => x.SharePointListName);
                builder.Ignore(x => x.SharepointSite);
                builder.Ignore(x => x.SkipFolders);
                builder.Ignore(x => x.SyncId);
                builder.Ignore(x => x.Alerts);
            }
        }
    }
}
