/*
 * Holds the display strings for five metadata content types as compile-time constants.
 * ListMetadataColumns repeats the same five strings and adds a table type.
 */
using System;

namespace DorbeRex.Search.DataAccess.ColumnNames

{
    public class ListDsMetadataColumns
    {
        public class ContentTypeOptions
        {
            public const string CHOICE_TEXTMETADATA = "Text Metadata";
            public const string CHOICE_BOOLEANMETADATA = "Boolean Metadata";
            public const string CHOICE_DATETIMEMETADATA = "DateTime Metadata";
            public const string CHOICE_INTEGERMETADATA = "Integer Metadata";
            public const string CHOICE_NUMERICMETADATA = "Numeric Metadata";
        }
    }

}
