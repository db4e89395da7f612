/*
 * Loads and saves rows of the Datasets table, with a mapper chosen by the row's Type string that
 * builds the entity and converts the TypeSpecificData column. CreateDataObjectFromDbItem picks
 * that mapper and then hands the new entity to UpdateDataObjectFromDatabaseItem. That method
 * copies the flat columns (parent connection id, caching settings, script library, property prefix
 * and the Default* flags) and decodes the Parameters string array from ParametersData through
 * DbHelper. CreateColumnValuesFromDataObject mirrors those reads for saving, adding to the base
 * class's list. GetByTitle runs a parameterized WHERE clause through the base GetByFilter. The
 * Entity Framework configuration exposes only Id, Title, Type and DatasetConnectionId and ignores
 * every other property it lists.
 */
#region

using System.Collections.Generic;
using System.Data;
using System.Linq;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using DorbeRex.Search.DataAccess.DbImpl.Mappers;

#endregion

namespace DorbeRex.Search.DataAccess.DbImpl
{
    using IMapper = DorbeRex.Search.DataAccess.DbImpl.Mappers.IMapper<DsContentItem>;

    internal class DbDsContentService<T> : DbQueryableDalServiceBase<T>, IDsContentService<T>
        where T : DsContentItem, new()
    {
        /// <summary>
        /// Keys must match the Type column text exactly; any other Type makes the indexer throw
        /// KeyNotFoundException in reading, in updating and in saving, and a null Type throws
        /// ArgumentNullException.
        /// </summary>
        private readonly IDictionary<string, IMapper> _mappers = new Dictionary<string, IMapper>
        {
            {"WebService Dataset", new WsDatasetContentMapper()},
            {"Sql Dataset", new SqlDatasetContentMapper()}
        };
        /// <summary>
        /// The base class receives the table name Datasets, and the EF configuration below names
        /// the same table.
        /// </summary>
        public DbDsContentService(string connectionString)
            : base(connectionString, "Datasets")
        {
        }

        /// <summary>
        /// Column descriptors for fields that only the Datasets table has, each pairing a column
        /// name with a SqlDbType.
        /// </summary>
        private static class Columns
        {
            public static readonly Column<int> DatasetConnectionId = new Column<int>("DatasetConnectionId", System.Data.SqlDbType.Int);
            public static readonly Column<int> CacheCapacity = new Column<int>("CacheCapacity", System.Data.SqlDbType.Int);
            public static readonly Column<int> CacheTimeout = new Column<int>("CacheTimeout", System.Data.SqlDbType.Int);
            public static readonly Column<bool> EnableCaching = new Column<bool>("EnableCaching", System.Data.SqlDbType.Bit);
            public static readonly Column<string> ScriptLibrary = new Column<string>("ScriptLibrary", System.Data.SqlDbType.NVarChar);
            /// <summary>
            /// ParametersData holds the Parameters string array as text, written by
            /// DbHelper.SerializeProperty and read back with
            /// DbHelper.DeserializeProperty&lt;string[]&gt;.
            /// </summary>
            public static readonly Column<string> ParametersData = new Column<string>("ParametersData", System.Data.SqlDbType.NVarChar);
            public static readonly Column<string> PropertyPrefix = new Column<string>("PropertyPrefix", System.Data.SqlDbType.NVarChar);
            /// <summary>
            /// Each Default* flag is copied one to one in both the read and the write method; a new
            /// flag needs a column here, a line in UpdateDataObjectFromDatabaseItem, a line in
            /// CreateColumnValuesFromDataObject, and an Ignore in DsConnectionMap if EF should not
            /// map it.
            /// </summary>
            public static readonly Column<bool> DefaultIsActive = new Column<bool>("DefaultIsActive", System.Data.SqlDbType.Bit);
            public static readonly Column<bool> DefaultIsRefinable = new Column<bool>("DefaultIsRefinable", System.Data.SqlDbType.Bit);
            public static readonly Column<bool> DefaultIsRetrievable = new Column<bool>("DefaultIsRetrievable", System.Data.SqlDbType.Bit);
            public static readonly Column<bool> DefaultIsSearchable = new Column<bool>("DefaultIsSearchable", System.Data.SqlDbType.Bit);
            public static readonly Column<bool> DefaultIsFullTextIndex = new Column<bool>("DefaultIsFullTextIndex", System.Data.SqlDbType.Bit);
            public static readonly Column<bool> DefaultIsExactMatch = new Column<bool>("DefaultIsExactMatch", System.Data.SqlDbType.Bit);
            public static readonly Column<bool> DefaultIsSortable = new Column<bool>("DefaultIsSortable", System.Data.SqlDbType.Bit);
        }

        /// <summary>
        /// The row's Type picks the mapper, and its empty entity is cast to T, so every mapper must
        /// produce T or a subtype of it.
        /// </summary>
        protected override T CreateDataObjectFromDbItem(SqlDataReader dbItem, Dictionary<string, int> dataReaderColumns)
        {
            var type = ReadColumnValue(CommonColumns.Type, dbItem, dataReaderColumns);
            var dataObject = this._mappers[type].CreateEmptyEntity();

            // UpdateDataObjectFromDatabaseItem picks its mapper from dataObject.Type, so this call
            // relies on the new entity already holding a Type that is a key of _mappers.
            this.UpdateDataObjectFromDatabaseItem((T) dataObject, dbItem, dataReaderColumns);

            return (T)dataObject;
        }

        public override T Create()
        {
            return new T();
        }

        protected override void UpdateDataObjectFromDatabaseItem(T dataObject, SqlDataReader dbItem, Dictionary<string, int> dataReaderColumns)
        {
            // Type is taken from the object as it arrives and is only overwritten from the row a
            // few lines below, so the deserializer matches the Type the object had when the call
            // started.
            this._mappers[dataObject.Type].DeserializeTypeSpecificData(ReadColumnValue(CommonColumns.TypeSpecificData, dbItem, dataReaderColumns), dataObject);
            dataObject.NullableId = ReadColumnValue(CommonColumns.Id, dbItem, dataReaderColumns);
            dataObject.Title = ReadColumnValue(CommonColumns.Title, dbItem, dataReaderColumns);
            dataObject.Type = ReadColumnValue(CommonColumns.Type, dbItem, dataReaderColumns);
            dataObject.DatasetConnectionId = ReadColumnValue(Columns.DatasetConnectionId, dbItem, dataReaderColumns);
            dataObject.CacheCapacity = ReadColumnValue(Columns.CacheCapacity, dbItem, dataReaderColumns);
            dataObject.PropertyPrefix = ReadColumnValue(Columns.PropertyPrefix, dbItem, dataReaderColumns);
            dataObject.DefaultIsActive = ReadColumnValue(Columns.DefaultIsActive, dbItem, dataReaderColumns);
            dataObject.DefaultIsRefinable = ReadColumnValue(Columns.DefaultIsRefinable, dbItem, dataReaderColumns);
            dataObject.DefaultIsRetrievable = ReadColumnValue(Columns.DefaultIsRetrievable, dbItem, dataReaderColumns);
            dataObject.DefaultIsSearchable = ReadColumnValue(Columns.DefaultIsSearchable, dbItem, dataReaderColumns);
            dataObject.DefaultIsFullTextIndex = ReadColumnValue(Columns.DefaultIsFullTextIndex, dbItem, dataReaderColumns);
            dataObject.DefaultIsExactMatch = ReadColumnValue(Columns.DefaultIsExactMatch, dbItem, dataReaderColumns);
            dataObject.DefaultIsSortable = ReadColumnValue(Columns.DefaultIsSortable, dbItem, dataReaderColumns);
            dataObject.CacheTimeout = ReadColumnValue(Columns.CacheTimeout, dbItem, dataReaderColumns);
            dataObject.EnableCaching = ReadColumnValue(Columns.EnableCaching, dbItem, dataReaderColumns);
            dataObject.ScriptLibrary = ReadColumnValue(Columns.ScriptLibrary, dbItem, dataReaderColumns);
            // The stored text is turned back into the string array that
            // CreateColumnValuesFromDataObject wrote with DbHelper.SerializeProperty.
            dataObject.Parameters = DbHelper.DeserializeProperty<string[]>(ReadColumnValue(Columns.ParametersData, dbItem, dataReaderColumns));
        }

        protected override List<ColumnValueBase> CreateColumnValuesFromDataObject(T dataObject)
        {
            // This table's columns are appended to the list the base class returns; every column
            // read in UpdateDataObjectFromDatabaseItem gets a matching entry except Id, which this
            // method does not add.
            var dataValues = base.CreateColumnValuesFromDataObject(dataObject);

            dataValues.Add(CommonColumns.Type.CreateColumnValue(dataObject.Type));
            dataValues.Add(CommonColumns.Title.CreateColumnValue(dataObject.Title));
            // The serializer is chosen by the object's current Type, so changing Type before
            // saving also changes how TypeSpecificData is encoded.
            dataValues.Add(CommonColumns.TypeSpecificData.CreateColumnValue(this._mappers[dataObject.Type].SerializeTypeSpecificData(dataObject)));
            dataValues.Add(Columns.DatasetConnectionId.CreateColumnValue(dataObject.DatasetConnectionId));
            dataValues.Add(Columns.CacheCapacity.CreateColumnValue(dataObject.CacheCapacity));
            dataValues.Add(Columns.CacheTimeout.CreateColumnValue(dataObject.CacheTimeout));
            dataValues.Add(Columns.EnableCaching.CreateColumnValue(dataObject.EnableCaching));
            dataValues.Add(Columns.ScriptLibrary.CreateColumnValue(dataObject.ScriptLibrary));
            dataValues.Add(Columns.PropertyPrefix.CreateColumnValue(dataObject.PropertyPrefix));
            dataValues.Add(Columns.DefaultIsActive.CreateColumnValue(dataObject.DefaultIsActive));
            dataValues.Add(Columns.DefaultIsRefinable.CreateColumnValue(dataObject.DefaultIsRefinable));
            dataValues.Add(Columns.DefaultIsRetrievable.CreateColumnValue(dataObject.DefaultIsRetrievable));
            dataValues.Add(Columns.DefaultIsSearchable.CreateColumnValue(dataObject.DefaultIsSearchable));
            dataValues.Add(Columns.DefaultIsFullTextIndex.CreateColumnValue(dataObject.DefaultIsFullTextIndex));
            dataValues.Add(Columns.DefaultIsExactMatch.CreateColumnValue(dataObject.DefaultIsExactMatch));
            dataValues.Add(Columns.DefaultIsSortable.CreateColumnValue(dataObject.DefaultIsSortable));
            // Parameters is stored as one serialized text value rather than as separate rows or
            // columns.
            dataValues.Add(Columns.ParametersData.CreateColumnValue(DbHelper.SerializeProperty(dataObject.Parameters)));

            return dataValues;
        }

        /// <summary>
        /// Gets a dataset by Title.
        /// </summary>
        /// <returns>T</returns>
        public T GetByTitle(string title)
        {
            // The title goes in as a SqlParameter rather than being pasted into the filter text,
            // so quotes in a title cannot change the query.
            var filter = "WHERE Title = @title";
            // A null title is sent as an empty string, so it matches rows whose Title is empty,
            // not rows where Title is NULL. FirstOrDefault returns the first match in the order
            // GetByFilter yields rows, or null when none match, since T is a class.
            return this.GetByFilter(filter, new SqlParameter("@title", title ?? string.Empty)).FirstOrDefault();
        }

        protected override IEntityTypeConfiguration<T> CreateEntityMapping()
        {
            // The nested map is named DsConnectionMap but configures the Datasets table for T.
            return new DsConnectionMap();
        }

        class DsConnectionMap : IEntityTypeConfiguration<T>
        {
            void IEntityTypeConfiguration<T>.Configure(EntityTypeBuilder<T> builder)
            {
                builder.ToTable("Datasets");
                builder.HasKey(x => x.Id);
                builder.Property(x => x.Id).HasColumnName("Id");
                builder.Property(x => x.Title).HasColumnName("Title");
                builder.Property(x => x.Type).HasColumnName("Type");
                builder.Property(x => x.DatasetConnectionId).HasColumnName("DatasetConnectionId");
                
                // The properties below are excluded from the EF model. The ones this class reads
                // and writes still travel through the SqlDataReader path above, while CustomText1,
                // TemplateCode, CustomText3, CustomText4, DSContentParamsXML, RequiredParameters,
                // SPWhereClause, WSCustomFilterValue, AvailableColumns, SharePointListName and
                // DatasetConnectionTitle are not assigned by any method of this class.
                builder.Ignore(x => x.NullableId);
                builder.Ignore(x => x.CreatedAt);
                builder.Ignore(x => x.ModifiedAt);
                builder.Ignore(x => x.CustomText1);
                builder.Ignore(x => x.TemplateCode);
                builder.Ignore(x => x.CustomText3);
                builder.Ignore(x => x.CustomText4);
                builder.Ignore(x => x.DSContentParamsXML);
                builder.Ignore(x => x.EnableCaching);
                builder.Ignore(x => x.ScriptLibrary);
                builder.Ignore(x => x.RequiredParameters);
                builder.Ignore(x => x.PropertyPrefix);
                builder.Ignore(x => x.DefaultIsActive);
                builder.Ignore(x => x.DefaultIsRefinable);
                builder.Ignore(x => x.DefaultIsRetrievable);
                builder.Ignore(x => x.DefaultIsSearchable);
                builder.Ignore(x => x.DefaultIsFullTextIndex);
                builder.Ignore(x => x.DefaultIsExactMatch);
                builder.Ignore(x => x.DefaultIsSortable);
                builder.Ignore(x => x.SPWhereClause);
                builder.Ignore(x => x.WSCustomFilterValue);
                builder.Ignore(x => x.AvailableColumns);
                builder.Ignore(x => x.CacheCapacity);
                builder.Ignore(x => x.CacheTimeout);
                builder.Ignore(x => x.SharePointListName);
                builder.Ignore(x => x.DatasetConnectionTitle);
                builder.Ignore(x => x.Parameters);
            }
        }
    }
}
