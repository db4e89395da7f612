using System;
using DorbeRex.Search.DataAccess;

namespace DorbeRex.Search.Common
{
    /// <summary>
    /// One metadata property of a crawled item: its id, type and value, as the crawl engine builds
    /// it and the targets read it.
    /// </summary>
    public class SPWMetaData
    {
        /// <summary>
        /// The value types, numbered as the other type lists of the engine (STRING, BOOLEAN,
        /// NUMBER, INTEGER, DATE, TABLE). Each type has the names the parts of the engine and the
        /// targets use for it, so a value set under one name matches the others; its ToString may
        /// give any of them, so compare values, not names.
        /// </summary>
        public enum DataTypeEnum
        {
            STRING = 0, String = 0, STR = 0, StringType = 0, Text = 0, SPWMDataString = 0,
            BOOLEAN = 1, Boolean = 1, BOOL = 1, BooleanType = 1, SPWMDataBool = 1,
            NUMBER = 2, Double = 2, DOUBLE = 2, FLOAT = 2, Numeric = 2, NumberType = 2, SPWMDataDouble = 2,
            INTEGER = 3, Integer = 3, Int = 3, INT = 3, IntegerType = 3, SPWMDataInt = 3,
            DATE = 4, DateTime = 4, DATETIME = 4, DateType = 4, Time = 4, SPWMDataDateTime = 4,
            TABLE = 5, Object = 5, DataSetType = 5, TUPLE = 5
        }

        public SPWMetaData()
        {
        }

        /// <summary>
        /// overridePrefix marks a multi-valued property (the engine passes true with its array
        /// values, text extraction its multi-value flag).
        /// </summary>
        public SPWMetaData(bool isEmpty, DataTypeEnum type, object dataValue, string propName, bool overridePrefix, bool tableName)
        {
            this.isEmpty = isEmpty;
            this.dataType = type;
            this.dataValue = dataValue;
            this.strPropID = propName;
            this.DisplayName = propName;
            this.isMultiValueType = overridePrefix;
            this.tableName = tableName;
            this.isArrayValue = dataValue is Array;
        }

        /// <summary>
        /// The property id is the prefix followed by the name.
        /// </summary>
        public SPWMetaData(bool isEmpty, DataTypeEnum type, object dataValue, string prefix, string propName, bool overridePrefix, bool tableName)
            : this(isEmpty, type, dataValue, prefix + propName, overridePrefix, tableName)
        {
        }

        public bool isEmpty;
        public DataTypeEnum dataType;
        public object dataValue;
        public string strPropID;
        public string DisplayName;
        public bool tableName;
        public bool isArrayValue;
        public bool isMultiValueType;
        /// <summary>
        /// Set on the property that carries the item's native ACL groups.
        /// </summary>
        public bool isBADocACL;
        /// <summary>
        /// Set on the properties that carry the item's ACL groups by level.
        /// </summary>
        public bool isBaseACL;
        public MetadataCalculationMode ValueCalculationMode;
    }
}
