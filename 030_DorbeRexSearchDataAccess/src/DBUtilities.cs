/*
 * Holds a helper for data reader column lookup.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using DorbeRex.Search.Service.Interfaces.V4;
using Microsoft.Data.SqlClient;

namespace DorbeRex.Search.DataAccess
{
    public static class DBUtilities
    {
        /// <summary>
        /// Maps each column name of the current result set to its ordinal, so later reads can find
        /// a column by name once and then index by position.
        /// </summary>
        public static Dictionary<string, int> GetDataReaderColumns(IDataReader dataReader)
        {
            Dictionary<string, int> fieldDictionary = new Dictionary<string, int>();

            for (int i = 0; i < dataReader.FieldCount; i++)
            {
                string columnName = dataReader.GetName(i);

                // Keys are lowercased, so lookups must use lowercase names, and two columns whose
                // names differ only by case make Add throw ArgumentException.
                fieldDictionary.Add(columnName.ToLower(), i);
            }

            return fieldDictionary;
        }

    }
}
