/*
 * Stores metadata properties of type T in the MetadataProperties table by two routes: a
 * hand-written column mapping used by the base DAL to read and write rows, and an EF Core entity
 * configuration used for queryable access. The item's Type, as a string, is both the stored Type
 * value and the key that picks one of two mappers, which serialize and deserialize the
 * TypeSpecificData column. One Value column holds either script text or a column name. On write,
 * IsValueScripted decides which is stored; on read, the ValueType column decides how it is
 * interpreted. The EF map binds string-backed properties to these columns and ignores the typed
 * ones.
 */
using System;
using System.Collections.Generic;
using DorbeRex.Search.DataAccess.DbImpl.Mappers;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace DorbeRex.Search.DataAccess.DbImpl
{
    internal abstract class DbMetadataPropertyService<T> :
        DbQueryableDalServiceBase<T>,
        IMetadataPropertyService<T>
        where T : MetadataItem
    {
        /// <summary>
        /// Keys are the string forms of the item Type; a Type whose string is neither
        /// "ContentSource" nor "Dataset" makes the dictionary lookup throw KeyNotFoundException on
        /// both save and load.
        /// </summary>
        private readonly IDictionary<string, IMapper<MetadataItem>> _mappers = new Dictionary<string, IMapper<MetadataItem>>
        {
            {"ContentSource", new ContentMetadataMapper()},
            {"Dataset", new DatasetMetadataMapper()}
        };


        public DbMetadataPropertyService(string connectionString)
            : base(connectionString, "MetadataProperties")
        {
        }

        protected override List<ColumnValueBase> CreateColumnValuesFromDataObject(T dataObject)
        {
            // The base columns come first, and the list order below matches no particular column
            // order in the table.
            var values = base.CreateColumnValuesFromDataObject(dataObject);
            values.Add(Columns.ContentSourceId.CreateColumnValue(dataObject.ContentSourceId));
            values.Add(Columns.DatasetId.CreateColumnValue(dataObject.DatasetId));
            values.Add(CommonColumns.Title.CreateColumnValue(dataObject.Title));
            values.Add(Columns.Description.CreateColumnValue(dataObject.Description));
            values.Add(Columns.PropertyType.CreateColumnValue(dataObject.DataType));
            values.Add(Columns.ValueType.CreateColumnValue(dataObject.ValueCalculationMode));
            // Only one of ScriptText and Column is saved, chosen by IsValueScripted, e.g. a
            // scripted value stores its script text and loses any Column value.
            values.Add(Columns.Value.CreateColumnValue(dataObject.Value.IsValueScripted
                ? dataObject.Value.ScriptText
                : dataObject.Value.Column));
            values.Add(Columns.TargetSystemMetadataPropertyId.CreateColumnValue(dataObject.Property));
            values.Add(Columns.MetadataSettings.CreateColumnValue(dataObject.MetadataSettings));
            values.Add(Columns.IsManuallyCreated.CreateColumnValue(dataObject.IsManuallyCreated));

            // The same string stored here is read back at load time to pick the mapper, so the
            // saved Type value and the mapper key always agree.
            values.Add(CommonColumns.Type.CreateColumnValue(dataObject.Type.ToString()));
            // The mapper turns the type-specific fields into one text value for the
            // TypeSpecificData column.
            values.Add(
                CommonColumns.TypeSpecificData.CreateColumnValue(
                    _mappers[dataObject.Type.ToString()].SerializeTypeSpecificData(dataObject)));
            // A null TargetSpecificParameters writes a null column value through the
            // null-conditional call instead of throwing.
            values.Add(Columns.TargetSpecificParameters.CreateColumnValue(dataObject.TargetSpecificParameters?.Serialize()));

            return values;
        }


        protected override void UpdateDataObjectFromDatabaseItem(T dataObject, SqlDataReader dbItem,
            Dictionary<string, int> dataReaderColumns)
        {
            // Type is read first because it selects the mapper, which then fills the type-specific
            // fields of dataObject from the TypeSpecificData text.
            var type = ReadColumnValue<string>(CommonColumns.Type, dbItem, dataReaderColumns);
            _mappers[type].DeserializeTypeSpecificData(ReadColumnValue<string>(CommonColumns.TypeSpecificData, dbItem, dataReaderColumns), dataObject);

            // The id is read into NullableId; the EF map ignores NullableId and keys on Id
            // instead.
            dataObject.NullableId = ReadColumnValue<int>(CommonColumns.Id, dbItem, dataReaderColumns);
            dataObject.ContentSourceId = ReadColumnValue<int?>(Columns.ContentSourceId, dbItem, dataReaderColumns);
            dataObject.DatasetId = ReadColumnValue<int?>(Columns.DatasetId, dbItem, dataReaderColumns);
            dataObject.Title = ReadColumnValue<string>(CommonColumns.Title, dbItem, dataReaderColumns);
            dataObject.CreatedAt = ReadColumnValue<DateTime>(CommonColumns.CreatedAt, dbItem, dataReaderColumns);
            dataObject.LastModifiedTime = ReadColumnValue<DateTime>(CommonColumns.ModifiedAt, dbItem, dataReaderColumns);
            dataObject.Description = ReadColumnValue<String>(Columns.Description, dbItem, dataReaderColumns);
            dataObject.DataType = ReadColumnValue<MetadataValueDataType>(Columns.PropertyType, dbItem, dataReaderColumns);
            dataObject.IsManuallyCreated = ReadColumnValue<bool>(Columns.IsManuallyCreated, dbItem, dataReaderColumns);
            
            // ValueType is read before Value because the mode decides whether the text is a column
            // name or a script.
            var valueType =ReadColumnValue<MetadataCalculationMode>(Columns.ValueType, dbItem, dataReaderColumns);
            dataObject.ValueCalculationMode = valueType;
            var value = ReadColumnValue<string>(Columns.Value, dbItem, dataReaderColumns);

            // Template, EnrichmentPipeline and Content read Value as a column name; any other
            // mode, e.g. a scripted one, reads it as script text. This mode check can disagree
            // with the IsValueScripted flag used when saving.
            if (valueType == MetadataCalculationMode.Template ||
                valueType == MetadataCalculationMode.EnrichmentPipeline ||
                valueType == MetadataCalculationMode.Content)
            {
                dataObject.Value.Column = value;
                dataObject.Value.IsValueScripted = false;
            }
            else
            {
                dataObject.Value.ScriptText = value;
                dataObject.Value.IsValueScripted = true;
            }

                // The target property ids are kept as the raw column string, with no splitting.
                dataObject.Property = ReadColumnValue<string>(Columns.TargetSystemMetadataPropertyId, dbItem, dataReaderColumns);
            dataObject.MetadataSettings = ReadColumnValue<string>(Columns.MetadataSettings, dbItem, dataReaderColumns);
            // The stored text is passed to SpecificParameters.Deserialize, the counterpart of
            // Serialize at save time.
            dataObject.TargetSpecificParameters =
                SpecificParameters.Deserialize<SpecificParameters>(ReadColumnValue<string>(Columns.TargetSpecificParameters, dbItem, dataReaderColumns));
        }

        /// <summary>
        /// Column descriptors used only by this class; common ones such as Id, Title, Type and
        /// TypeSpecificData come from CommonColumns.
        /// </summary>
        private static class Columns
        {
            public static readonly Column<int?> ContentSourceId = new Column<int?>("ContentSourceId", System.Data.SqlDbType.Int);
            public static readonly Column<int?> DatasetId = new Column<int?>("DatasetId", System.Data.SqlDbType.Int);
            /// <summary>
            /// The enum-typed descriptors are declared as NVarChar, so the data type and
            /// calculation mode are held as text in the table.
            /// </summary>
            public static readonly Column<MetadataValueDataType> PropertyType = new Column<MetadataValueDataType>("PropertyType", System.Data.SqlDbType.NVarChar);
            public static readonly Column<MetadataCalculationMode> ValueType = new Column<MetadataCalculationMode>("ValueType", System.Data.SqlDbType.NVarChar);
            public static readonly Column<bool> IsManuallyCreated = new Column<bool>("IsManuallyCreated", System.Data.SqlDbType.Bit);
            public static readonly Column<string> Value = new Column<string>("Value", System.Data.SqlDbType.NVarChar);
            /// <summary>
            /// The member has a singular name but points at the plural column
            /// TargetSystemMetadataPropertyIds, the same column the EF map binds to Property.
            /// </summary>
            public static readonly Column<string> TargetSystemMetadataPropertyId = new Column<string>("TargetSystemMetadataPropertyIds", System.Data.SqlDbType.NVarChar);
            public static readonly Column<string> Description = new Column<string>("Description", System.Data.SqlDbType.NVarChar);
            public static readonly Column<string> MetadataSettings = new Column<string>("MetadataSettings", System.Data.SqlDbType.NVarChar);
            public static readonly Column<string> TargetSpecificParameters = new Column<string>("TargetSpecificParameters", System.Data.SqlDbType.NVarChar);
        }

        /// <summary>
        /// EF Core mapping of the same table for queryable reads; Configure is virtual, so a
        /// subclass can add to it or replace it.
        /// </summary>
        protected class MetadataMap<TEntity> : IEntityTypeConfiguration<TEntity> where TEntity : MetadataItem
        {
            public virtual void Configure(EntityTypeBuilder<TEntity> builder)
            {
                builder.ToTable("MetadataProperties");
                // Id is the EF key, while NullableId, which the DAL path fills, is ignored further
                // down.
                builder.HasKey(x => x.Id);

                builder.Property(x => x.Id).HasColumnName("Id");
                builder.Property(x => x.ContentSourceId).HasColumnName("ContentSourceId");
                builder.Property(x => x.DatasetId).HasColumnName("DatasetId");
                builder.Property(x => x.Title).HasColumnName("Title");
                builder.Property(x => x.CreatedAt).HasColumnName("CreatedAt");
                builder.Property(x => x.LastModifiedTime).HasColumnName("ModifiedAt");
                builder.Property(x => x.Description).HasColumnName("Description");
                builder.Property(x => x.Property).HasColumnName("TargetSystemMetadataPropertyIds");
                // EF reads PropertyType, ValueType and Value through the string properties
                // DataTypeString, ValueCalculationModeString and ValueString, and the typed
                // DataType, ValueCalculationMode and Value are ignored below. Any conversion of
                // these strings is left to those properties.
                builder.Property(x => x.DataTypeString).HasColumnName("PropertyType");
                builder.Property(x => x.ValueCalculationModeString).HasColumnName("ValueType");
                builder.Property(x => x.MetadataSettings).HasColumnName("MetadataSettings");
                builder.Property(x => x.ValueString).HasColumnName("Value");
                builder.Property(x => x.IsManuallyCreated).HasColumnName("IsManuallyCreated");
                // Converts in both directions with the same Serialize and Deserialize pair that
                // the DAL path uses for this column.
                builder.Property(x => x.TargetSpecificParameters)
                    .HasColumnName("TargetSpecificParameters")
                    .HasConversion(
                        p => p.Serialize(),
                        s => SpecificParameters.Deserialize<SpecificParameters>(s)
                    );

                // On the EF path the TypeSpecificData text is bound as is, without going through
                // the ContentSource or Dataset mappers.
                builder.Property(x => x.TypeSpecificDataString).HasColumnName("TypeSpecificData");

                // Every member ignored here has no column in MetadataProperties; without these
                // calls EF would try to map each one to a column of the same name.
                builder.Ignore(x => x.NullableId);
                builder.Ignore(x => x.Column);
                builder.Ignore(x => x.Content);
                builder.Ignore(x => x.ContentType);
                builder.Ignore(x => x.CustomDate1);
                builder.Ignore(x => x.CustomDate2);
                builder.Ignore(x => x.CustomNumber1);
                builder.Ignore(x => x.CustomNumber2);
                builder.Ignore(x => x.CustomText1);
                builder.Ignore(x => x.CustomText2);
                builder.Ignore(x => x.IsLocked);
                builder.Ignore(x => x.IsManagedProperty);
                builder.Ignore(x => x.IsActive);
                builder.Ignore(x => x.IsSearchable);
                builder.Ignore(x => x.IsRetrievable);
                builder.Ignore(x => x.IsRefinable);
                builder.Ignore(x => x.IsFullTextIndex);
                builder.Ignore(x => x.IsExactMatch);
                builder.Ignore(x => x.IsSortable);
                builder.Ignore(x => x.IsMultiValued);
                builder.Ignore(x => x.ModerationComments);
                builder.Ignore(x => x.DataType);
                builder.Ignore(x => x.Script);
                builder.Ignore(x => x.ValueCalculationMode);
                builder.Ignore(x => x.Type);
                builder.Ignore(x => x.Value);
                builder.Ignore(x => x.IsReadOnly);
            }
        }
    }
}
