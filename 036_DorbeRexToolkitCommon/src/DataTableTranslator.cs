/*
 * Converts a DataTable into JSON text or into a list of per-row dictionaries keyed by column name.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Data;

namespace DorbeRex.Toolkit.Common
{
    public static class DataTableTranslator
    {
        public static string DataTableToJSON(DataTable table)
        {
            // A null table gives an empty string here but null from DataTableToDictionary.
            if (table == null)
                return string.Empty;

            string JSONString = string.Empty;

            JSONString = JsonConvert.SerializeObject(table);

            return JSONString;
        }

        public static List<Dictionary<string, object>> DataTableToDictionary(DataTable table)
        {
            if (table == null)
                return null;

            var result = new List<Dictionary<string, object>>();
            foreach (DataRow row in table.Rows)
            {
                var dict = new Dictionary<string, object>();
                foreach (DataColumn col in table.Columns)
                {
                    // Database nulls stay as DBNull.Value rather than becoming null.
                    dict[col.ColumnName] = row[col];
                }
                result.Add(dict);
            }
            return result;
        }
    }
}
