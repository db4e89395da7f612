/*
 * Reads and writes rows of the DatasetConnections table through the DbQueryableDalServiceBase
 * pipeline, choosing a per-type mapper by the row's Type string. On read,
 * CreateDataObjectFromDbItem asks that mapper for an empty entity.
 * UpdateDataObjectFromDatabaseItem then has the same mapper deserialize the TypeSpecificData
 * column and copies the shared columns onto the entity. On write, CreateColumnValuesFromDataObject
 * appends Type, Title, ContentType and the mapper's serialized data to the base column list. The
 * Entity Framework configuration maps only Id, Title, ContentType and Type, so type-specific data
 * moves only through the reader-based path.
 */
#region

using System;
using System.Collections.Generic;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using DorbeRex.Search.DataAccess.DbImpl.Mappers;

#endregion

namespace DorbeRex.Search.DataAccess.DbImpl
{
    using IMapper = DorbeRex.Search.DataAccess.DbImpl.Mappers.IMapper<DsConnectionItem>;

    internal class DbDsConnectionService<T> : DbQueryableDalServiceBase<T>, IDsConnectionService<T>
        where T : DsConnectionItem, new()
    {
        /// <summary>
        /// Keys must equal the stored Type text exactly; a Type missing here makes the indexer
        /// throw KeyNotFoundException in every read and write path, and a null Type throws
        /// ArgumentNullException.
        /// </summary>
        private readonly IDictionary<string, IMapper> _mappers = new Dictionary<string, IMapper>
        {
            {"WebService Dataset Connection", new WsDatasetConnectionMapper()},
            {"Dataset SQL Connection", new SqlDatasetConnectionMapper()}
        };
        private static class Columns
        {
            /// <summary>
            /// ContentType belongs only to this table, so it is declared here rather than among
            /// CommonColumns.
            /// </summary>
            public static readonly Column<string> ContentType = new Column<string>("ContentType", System.Data.SqlDbType.NVarChar);
        }

        public DbDsConnectionService(string connectionString)
            : base(connectionString, "DatasetConnections")
        {
        }

        public override T Create()
        {
            return new T();
        }

        protected override T CreateDataObjectFromDbItem(SqlDataReader dbItem, Dictionary<string, int> dataReaderColumns)
        {
            try
            {
                var type = ReadColumnValue(CommonColumns.Type, dbItem, dataReaderColumns);

                // The entity comes from the mapper rather than new T(), so the cast to T on return
                // needs each mapper's entity to be T or derive from it.
                var dataObject = this._mappers[type].CreateEmptyEntity();

                if(dbItem.HasRows)
                    this.UpdateDataObjectFromDatabaseItem((T) dataObject, dbItem, dataReaderColumns);
                return (T)dataObject;

            }
            catch (Exception)
            {
                throw;
            }

        }

        protected override void UpdateDataObjectFromDatabaseItem(T dataObject, SqlDataReader dbItem, Dictionary<string, int> dataReaderColumns)
        {
            var type = ReadColumnValue(CommonColumns.Type, dbItem, dataReaderColumns);
            

            // Type-specific data is applied first and the shared columns afterwards, so the shared
            // values win over any same-named property the mapper set.
            this._mappers[type].DeserializeTypeSpecificData(ReadColumnValue(CommonColumns.TypeSpecificData, dbItem, dataReaderColumns), dataObject);

            dataObject.NullableId = ReadColumnValue(CommonColumns.Id, dbItem, dataReaderColumns);
            dataObject.Title = ReadColumnValue(CommonColumns.Title, dbItem, dataReaderColumns);
            dataObject.CreatedAt = ReadColumnValue(CommonColumns.CreatedAt, dbItem, dataReaderColumns);
            dataObject.ModifiedAt = ReadColumnValue(CommonColumns.ModifiedAt, dbItem, dataReaderColumns);
            dataObject.ContentType = ReadColumnValue(Columns.ContentType, dbItem, dataReaderColumns);
            // Type is assigned from the local read above, so the mapper that was used and the
            // stored Type agree.
            dataObject.Type = type;

        }
        protected override List<ColumnValueBase> CreateColumnValuesFromDataObject(T dataObject)
        {
            var dataValues = base.CreateColumnValuesFromDataObject(dataObject);
            
            dataValues.Add(CommonColumns.Type.CreateColumnValue(dataObject.Type));
            dataValues.Add(CommonColumns.Title.CreateColumnValue(dataObject.Title));
            // The serializer is chosen by the object's current Type, so changing Type before
            // saving changes which format TypeSpecificData is written in.
            dataValues.Add(CommonColumns.TypeSpecificData.CreateColumnValue(this._mappers[dataObject.Type].SerializeTypeSpecificData(dataObject)));
            dataValues.Add(Columns.ContentType.CreateColumnValue(dataObject.ContentType));

            return dataValues;
        }

        protected override IEntityTypeConfiguration<T> CreateEntityMapping()
        {
            return new DsConnectionMap();
        }

        class DsConnectionMap : IEntityTypeConfiguration<T>
        {
            void IEntityTypeConfiguration<T>.Configure(EntityTypeBuilder<T> builder)
            {
                builder.ToTable("DatasetConnections");
                builder.HasKey(x => x.Id);
                builder.Property(x => x.Id).HasColumnName("Id");
                builder.Property(x => x.Title).HasColumnName("Title");
                builder.Property(x => x.ContentType).HasColumnName("ContentType");
                builder.Property(x => x.Type).HasColumnName("Type");
                
                // These properties are left out of the EF model; the reader-based method above
                // still fills them.
                builder.Ignore(x => x.NullableId);
                builder.Ignore(x => x.CreatedAt);
                builder.Ignore(x => x.ModifiedAt);

            }
        }
    }
}
