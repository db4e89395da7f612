/*
 * Turns connector metadata values into DataTable columns and row cells. A column's CLR type comes
 * from the value's data type and multi-value flag, and the Set methods write a value into a row
 * whose column must already exist under the value's PropertyName. Table-typed values become a
 * nested DataTable built from their sub-values, and date-times are normalized to UTC before being
 * stored. A Set method returns false and leaves the cell untouched when a multi-value or table
 * value is empty or has the wrong shape.
 */
using System;
using System.Data;
using System.Linq;
using DorbeRex.Search.Logging;
using DorbeRex.Search.Service.Interfaces.V4;


namespace DorbeRex.Search.Service {
    public static class MetadataValueProcessor {
        private static readonly ILogger m_Logger = LogManager.GetLogger(typeof (MetadataValueProcessor));

        /// <summary>
        /// Maps the data type to a CLR type by name and adds "[]" when the value is flagged
        /// multi-value or already holds an array, so a multi-value Integer gives an Int32[] column;
        /// Table ignores the marker and yields DataTable.
        /// </summary>
        public static DataColumn BuildColumnFromMetadataValue(MetaDataValue mv) {
            Type type;
            string arrayIdent = string.Empty;
            if(mv.IsMultiValue || mv.Value is Array)
                arrayIdent = "[]";
            switch (mv.DataType) {
                case MetaDataTypeEnum.String:
                    type = Type.GetType("System.String" + arrayIdent);
                    break;
                case MetaDataTypeEnum.Double:
                    type = Type.GetType("System.Double" + arrayIdent);
                    break;
                case MetaDataTypeEnum.Bool:
                    type = Type.GetType("System.Boolean" + arrayIdent);
                    break;
                case MetaDataTypeEnum.Integer:
                    type = Type.GetType("System.Int32" + arrayIdent);
                    break;
                case MetaDataTypeEnum.Date:
                    type = Type.GetType("System.DateTime" + arrayIdent);
                    break;
                case MetaDataTypeEnum.Table:
                    type = typeof(DataTable);
                    break;
                default:
                    throw new ArgumentException(string.Format("Unsupported metadata type \"{0}\"", mv.DataType));
            }
            return CreateDatasetColumn(mv.PropertyName, type);
        }

        /// <summary>
        /// Builds a writable, non-unique column named and captioned after the property. Only a
        /// scalar DateTime column gets a DateTimeMode, so DateTime[] columns keep the default mode.
        /// </summary>
        public static DataColumn CreateDatasetColumn(string name, Type type) {
            DataColumn column = new DataColumn();
            column.ColumnName = name;
            column.Caption = name;
            column.AutoIncrement = false;
            column.ReadOnly = false;
            column.Unique = false;
            // Налаживаем прием дат как в формате UTC, так и Local.
            column.DataType = type;
            if (type == typeof (DateTime)) {
                // SPW_LASTUPDATE is the one date column held in Local mode; every other scalar
                // date column is Utc.
                if(name == "SPW_LASTUPDATE") {
                    column.DateTimeMode = DataSetDateTime.Local;
                } else {
                    column.DateTimeMode = DataSetDateTime.Utc;
                }
            }
            return column;
        }

        /// <summary>
        /// Takes the nested table's schema from the first sub-value's fields, then adds one row per
        /// sub-value and skips null entries or entries without fields. Returns false before
        /// touching the row if there are no sub-values, if the first one is unusable, or if two
        /// fields share a name and Columns.Add throws.
        /// </summary>
        public static bool SetDataTableValue(MetaDataValue mv, DataRow row) {
            if(mv.SubValues == null || !mv.SubValues.Any())
                return false;
            if(mv.SubValues[0] == null || mv.SubValues[0].SubValues == null)
                return false;          
            DataTable tbl = new DataTable(mv.PropertyName);
            // Создаем таблицу для значения таблично-подобного свойства
            foreach (MetaDataValue field in mv.SubValues[0].SubValues) {
                DataColumn column = BuildColumnFromMetadataValue(field);
                try {
                    tbl.Columns.Add(column);
                }
                catch (Exception ex) {
                    m_Logger.Trace("Exception adding column to sub table:" + ex.Message);
                    return false;
                }
            }
            for (int i = 0; i < mv.SubValues.Length; i++) {
                var x = mv.SubValues[i];
                if(x == null || x.SubValues==null)
                    continue;
                DataRow subrow = tbl.NewRow();
                // Each field must name a column taken from the first entry, or the DataRow indexer
                // throws.
                foreach (var field in x.SubValues)
                    subrow[field.PropertyName] = field.Value;
                tbl.Rows.Add(subrow);
            }
            row[mv.PropertyName] = tbl;
            return true;
        }

        /// <summary>
        /// A multi-value must hold a non-empty string[]. A single null value is written as an empty
        /// string, not DBNull.
        /// </summary>
        public static bool SetStringValue(MetaDataValue mv, DataRow row) {
            if(mv.IsMultiValue) {
                var valueStringArray = mv.Value as string[];
                if(mv.Value == null || valueStringArray == null || valueStringArray.Length == 0)
                    return false;
                row[mv.PropertyName] = valueStringArray;
            }
            else
                row[mv.PropertyName] = mv != null && mv.Value != null ? mv.Value : string.Empty;
            return true;
        }

        /// <summary>
        /// A multi-value must hold a non-empty T[]. A single value is cast to T, so a boxed value
        /// of another type, or null for a value-type T, throws.
        /// </summary>
        public static bool SetValue<T>(MetaDataValue mv, DataRow row) {
            if(mv.IsMultiValue) {
                var valueArray = mv.Value as T[];
                if(mv.Value == null || valueArray == null || valueArray.Length == 0)
                    return false;
                row[mv.PropertyName] = valueArray;
            }
            else
                row[mv.PropertyName] = (T) mv.Value;
            return true;
        }

        public static bool SetDateTimeValue(MetaDataValue mv, DataRow row) {
            if(mv.IsMultiValue) {
                var dateTimeValueArray = mv.Value as DateTime[];
                if(mv.Value == null || dateTimeValueArray == null || dateTimeValueArray.Length == 0)
                    return false;
                row[mv.PropertyName] = dateTimeValueArray.Select(x => NormalizeSingleDateTimeValue(mv.PropertyName, x)).ToArray();
            }
            else {
                row[mv.PropertyName] = NormalizeSingleDateTimeValue(mv.PropertyName, (DateTime)mv.Value);
            }
            return true;
        }

        /// <summary>
        /// An Unspecified kind is relabelled as UTC without shifting the clock, and a warning is
        /// logged. Local values are shifted, so 12:00 Local at UTC+3 becomes 09:00 Utc, and Utc
        /// values come back unchanged.
        /// </summary>
        public static DateTime NormalizeSingleDateTimeValue(string propertyName, DateTime value) {
            DateTime result;
            if (value.Kind == DateTimeKind.Unspecified) {
                result = DateTime.SpecifyKind(value, DateTimeKind.Utc);
                m_Logger.Warn("DateTime value returned by the connector for metadata property \"{0}\" does not specify time zone information. Assuming the value is in UTC time zone: {1:o}.", new object[] { propertyName, result });
            }
            else {
                result = value.ToUniversalTime();
            }

            return result;
        }
    }
}
