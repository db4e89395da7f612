/*
 * Stores and reads dataset metadata items through the generic metadata-property base class, which
 * supplies the column-value building and the filtered SQL reads and deletes. This class limits
 * those queries to rows with Type 'Dataset' or with a given DatasetId. It also supplies an EF
 * mapping that takes the base mapping and excludes several item properties.
 */
using System.Collections.Generic;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace DorbeRex.Search.DataAccess.DbImpl
{
    /// <summary>
    /// DB Implementation of <see cref="IMetadataPropertyService{T}" />.
    /// </summary>
    internal class DbDatasetMetadataPropertyService : DbMetadataPropertyService<DsMetadataItem>, IDatasetMetadataPropertyService
    {
        /// <inheritdoc />
        public DbDatasetMetadataPropertyService(string connectionString) : base(connectionString)
        {
        }

        /// <summary>
        /// Adds no columns of its own, so every value written for a dataset item comes from the
        /// list the base builds.
        /// </summary>
        protected override List<ColumnValueBase> CreateColumnValuesFromDataObject(DsMetadataItem item)
        {
            var list = base.CreateColumnValuesFromDataObject(item);
            return list;
        }

        public override DsMetadataItem Create()
        {
            return new DsMetadataItem();
        }

        /// <inheritdoc />
        protected override IEntityTypeConfiguration<DsMetadataItem> CreateEntityMapping()
            => new DatasetMetadataMap();

        public override ICollection<DsMetadataItem> GetAll()
        {
            // Rows of any other Type in the same table are left out, so callers see dataset
            // metadata only.
            return GetByFilter("WHERE Type = 'Dataset'");
        }

        public IEnumerable<DsMetadataItem> GetAllMetadataByDatasetId(int id)
        {
            // The id is sent as a SQL parameter, and every metadata row for that dataset is
            // returned whatever its Type.
            return GetByFilter("WHERE DatasetId = @datasetId", new SqlParameter("@datasetId", id));
        }

        public int DeleteByDataset(int datasetId)
        {
            // Passes on whatever int DeleteByFilter returns.
            return DeleteByFilter("WHERE DatasetId = @datasetId", new SqlParameter("@datasetId", datasetId));
        }

        /// <summary>
        /// EF Mapping class for Dataset Metadata items.
        /// </summary>
        private class DatasetMetadataMap : MetadataMap<DsMetadataItem>
        {
            /// <inheritdoc />
            public override void Configure(EntityTypeBuilder<DsMetadataItem> builder)
            {
                // The base mapping runs first, so the Ignore calls below act on top of the shared
                // metadata configuration.
                base.Configure(builder);

                // These properties exist on the item but are kept out of the EF model, so EF does
                // not expect matching columns.
                builder.Ignore(d => d.MaxRows);
                builder.Ignore(d => d.Separator);
                builder.Ignore(x => x.BooleanIndicators);
                builder.Ignore(x => x.IsSingleValued);
                builder.Ignore(x => x.ManagedProperty);
            }
        }
    }
}
