/*
 * Lists six metadata content type names as constants. The first five match the choices in
 * ListDsMetadataColumns, and TableMetadata appears only here.
 */
using System;

namespace DorbeRex.Search.DataAccess.ColumnNames

{
    public class ListMetadataColumns
    {
        public static class MetadataContentTypeOptions
        {
            public const string TextMetadata = "Text Metadata";
            public const string BooleanMetadata = "Boolean Metadata";
            public const string DateTimeMetadata = "DateTime Metadata";
            public const string IntegerMetadata = "Integer Metadata";
            public const string NumericMetadata = "Numeric Metadata";
            public const string TableMetadata = "Table Metadata";
        }
    }
}
