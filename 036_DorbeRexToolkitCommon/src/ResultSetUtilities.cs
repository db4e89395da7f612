using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using DorbeRex.Search.Logging;

namespace DorbeRex.Toolkit.Common
{
    public static class ResultSetUtilities
    {
        static readonly ILogger m_Logger = LogManager.GetLogger(typeof(ResultSetUtilities));

        public static void NormalizeDateTimeValuesForSqlContentSource(DataSet itemDataSet)
        {
            // SPW_LASTUPDATE in the first table keeps Local mode. Every other DateTime column is
            // forced to Utc.
            var exceptions = new Dictionary<string, DataSetDateTime>
            {
                // This is a special consideration inserted to deal with MySqlDateTime values that, when converted to a .NET DateTime
                // get assigned a "Local" mode and no time zone information, and that leads to differences in modification dates when
                // the connector runs from different time zones. See SW-840.
                { "SPW_LASTUPDATE", DataSetDateTime.Local }
            };

            NormalizeDateTimeValues(itemDataSet, exceptions, false);
        }

        public static void NormalizeDateTimeValuesForSqlDatasetSource(DataSet dataSet)
        {
            NormalizeDateTimeValues(dataSet, new Dictionary<string, DataSetDateTime>(), false);
        }

        public static void NormalizeDateTimeValuesForWebServiceDatasetSource(DataSet dataSet)
        {
            NormalizeDateTimeValues(dataSet, new Dictionary<string, DataSetDateTime>(), true);
        }

        static void NormalizeDateTimeValues(DataSet itemDataSet, Dictionary<string, DataSetDateTime> exceptions, bool warn)
        {
            m_Logger.Trace("[NormalizeDateTimeValues] Method started.");

            // We are about to reset the DataSet and change its structure. If the first dataTable has rows, we need to load them back.
            var originalDataSet = itemDataSet.Copy();

            // Got over the existing data set and change the DateTime column mode.
            itemDataSet.Reset();
            using (var stringReader = new StringReader(originalDataSet.GetXmlSchema()))
            {
                // Rebuilds the schema from the XML so DateTimeMode can be changed. Columns that
                // already hold data refuse such changes.
                itemDataSet.ReadXmlSchema(stringReader);
            }

            m_Logger.Trace("Updating table structure.");
            for (var tableCount = 0; tableCount < itemDataSet.Tables.Count; tableCount++)
            {
                var table = itemDataSet.Tables[tableCount];
                foreach (DataColumn column in table.Columns)
                {
                    if (column.DataType == typeof(DateTime))
                    {
                        // This table has a DateTime column.
                        var dateTimeMode = tableCount == 0 && exceptions.ContainsKey(column.ColumnName)
                            ? exceptions[column.ColumnName]
                            : DataSetDateTime.Utc;

                        if (warn && column.DateTimeMode != dateTimeMode)
                        {
                            m_Logger.Warn("DateTime column \"{0}\" in table #{1} does not specify time zone information. Setting DateTimeMode to \"{2}\" and converting all the values accordingly.", column.ColumnName, tableCount, dateTimeMode);
                        }

                        column.DateTimeMode = dateTimeMode;
                    }
                }
            }

            // Now copy the data. This will have the effect of converting DateTime values as well.
            m_Logger.Trace("Loading data.");
            // Reloading into the new columns converts each value to the column's DateTimeMode.
            itemDataSet.Load(originalDataSet.CreateDataReader(), LoadOption.OverwriteChanges, itemDataSet.Tables.Cast<DataTable>().ToArray());
            m_Logger.Trace("[NormalizeDateTimeValues] Method finished.");
        }
    }
}
