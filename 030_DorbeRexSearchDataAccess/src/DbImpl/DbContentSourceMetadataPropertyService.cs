/*
 * Reads, updates and deletes ContentMetadataItem rows, filtered by content source, on top of a
 * generic metadata service base class. This class adds one extra ComputedColumn to what the base
 * class handles. That column appears in two places, the SQL column value list and the Entity
 * Framework mapping, so any change to it must be made in both. Queries hand a WHERE fragment and a
 * SqlParameter to the base filter helpers. Cloning instead runs a stored procedure on its own
 * connection.
 */
using System.Collections.Generic;
using Microsoft.Data.SqlClient;
using System.Data;
using DorbeRex.Search.Logging;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;

namespace DorbeRex.Search.DataAccess.DbImpl
{
    internal class DbContentSourceMetadataPropertyService : DbMetadataPropertyService<ContentMetadataItem>, IContentSourceMetadataPropertyService
    {
        public DbContentSourceMetadataPropertyService(string connectionString) 
            : base(connectionString)
        {
        }

        /// <summary>
        /// Adds the ComputedColumn value as NVarChar after the base columns. Any new column added
        /// here must also be mapped in ContentSourceMetadataMap.
        /// </summary>
        protected override List<ColumnValueBase> CreateColumnValuesFromDataObject(ContentMetadataItem item)
        {
            List<ColumnValueBase> columnValues = base.CreateColumnValuesFromDataObject(item);
            Column<string> computedColumn = new Column<string>("ComputedColumn", SqlDbType.NVarChar);
            columnValues.Add(computedColumn.CreateColumnValue(item.ComputedColumn));
            return columnValues;
        }

        protected override void UpdateDataObjectFromDatabaseItem(ContentMetadataItem dataObject, SqlDataReader dbItem, Dictionary<string, int> dataReaderColumns)
        {
            base.UpdateDataObjectFromDatabaseItem(dataObject, dbItem, dataReaderColumns);
        }

        protected override IEntityTypeConfiguration<ContentMetadataItem> CreateEntityMapping()
        {
            return new ContentSourceMetadataMap();
        }

        /// <summary>
        /// In the Entity Framework mapping, the four ignored properties get no database column.
        /// ComputedColumn is bound to the column of the same name, which matches the column added
        /// in CreateColumnValuesFromDataObject.
        /// </summary>
        private class ContentSourceMetadataMap : MetadataMap<ContentMetadataItem>
        {
            public override void Configure(EntityTypeBuilder<ContentMetadataItem> builder)
            {
                base.Configure(builder);
                builder.Ignore(x => x.EnrichmentPipelineColumn);
                builder.Ignore(x => x.DynamicProperty);
                builder.Ignore(x => x.LinkedToProperty);
                builder.Ignore(x => x.MappedTypes);
                builder.Property(x => x.ComputedColumn).HasColumnName("ComputedColumn");
            }
        }

        public override ContentMetadataItem Create()
        {
            return new ContentMetadataItem();
        }

        /// <summary>
        /// Filters on the Type column rather than on a content source id, so it returns rows whose
        /// Type is ContentSource.
        /// </summary>
        public override ICollection<ContentMetadataItem> GetAll()
        {
            return GetByFilter("WHERE Type = 'ContentSource'");
        }

        /// <summary>
        /// The id is sent as a SqlParameter rather than pasted into the WHERE text.
        /// </summary>
        public IEnumerable<ContentMetadataItem> GetAllContentMetadataByContent(int contentId)
        {
            return GetByFilter("WHERE ContentSourceId = @contentSourceId", 
                new SqlParameter("@contentSourceId", contentId));
        }

        /// <summary>
        /// Returns the count that DeleteByFilter reports for this content source's rows.
        /// </summary>
        public int DeleteByContentSource(int contentSourceId)
        {
            string query = $"WHERE ContentSourceId = @contentSourceId";
            var parameter = new SqlParameter(@"@contentSourceId", contentSourceId);
            return DeleteByFilter(query, parameter);
        }

        /// <summary>
        /// Runs dbo.CopyMetadataToClonedContentSource with the source and target ids. The using
        /// blocks dispose the command and the connection even if the call throws.
        /// </summary>
        public void CloneContentSourceMetadata(int originalContentSourceId, int clonedContentSourceId)
        {
            using (SqlConnection connection = new SqlConnection(_connectionString))
            {
                connection.OpenWithRetry();
                using (var cmd = new SqlCommand())
                {
                    cmd.CommandText = "dbo.CopyMetadataToClonedContentSource";
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.Add(new SqlParameter("@originalId", originalContentSourceId));
                    cmd.Parameters.Add(new SqlParameter("@clonedId", clonedContentSourceId));
                    cmd.Connection = connection;
                    int noOfInsertdRecords = cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Maps the TargetSpecificParameters column name to the value text NULL for every row of
        /// the given content source. The name comes from nameof, so it follows a rename of the
        /// property.
        /// </summary>
        public void DeleteAllTargetSpecificSettings(int contentId)
        {
            var setValues = new Dictionary<string, string>
            {
                {(nameof(ContentMetadataItem.TargetSpecificParameters)), "NULL"}
            };

            string whereClause = $"WHERE ContentSourceId = @ContentSourceId";
            SqlParameter verificationValues = new SqlParameter("@ContentSourceId", contentId);
            this.UpdateByFilter(setValues, whereClause, verificationValues);
        }
    }
}
