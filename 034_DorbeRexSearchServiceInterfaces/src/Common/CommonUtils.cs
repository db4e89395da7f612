/*
 * Static helpers for ADO.NET data and SQL text: a DBNull test, a pass that rebuilds a DataSet so
 * every DateTime column is in UTC mode, truncation of a DateTime to whole seconds, and splitting a
 * SQL script on semicolons. The helpers share no state and can be called in any order.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace DorbeRex.Search.Service.Interfaces.Common
{
    public class CommonUtils
    {
        /// <summary>
        /// Compares by reference with the DBNull singleton, so a plain null returns false.
        /// </summary>
        public static bool IsDBNull(object obj)
        {
            if (obj == System.DBNull.Value)
            {
                return true;
            }

            return false;
        }

        public static void NormalizeDateTimeValuesForSqlDatasetSource(DataSet dataSet)
        {
            NormalizeDateTimeValues(dataSet, new Dictionary<string, DataSetDateTime>(), false);
        }

        private static void NormalizeDateTimeValues(DataSet itemDataSet, Dictionary<string, DataSetDateTime> exceptions, bool warn)
        {
            // DateTimeMode cannot be changed on a column whose table already has rows, except
            // between Unspecified and UnspecifiedLocal. So the data is copied aside, the set is
            // emptied, the schema is rebuilt from the copy's XML schema, the modes are set, and
            // the rows are loaded back.
            DataSet dataSet = itemDataSet.Copy();

            itemDataSet.Reset();

            using (var reader = new System.IO.StringReader(dataSet.GetXmlSchema()))
            {
                itemDataSet.ReadXmlSchema(reader);
            }

            for (int i = 0; i < itemDataSet.Tables.Count; i++)
            {
                foreach (DataColumn dataColumn in itemDataSet.Tables[i].Columns)
                {
                    if (dataColumn.DataType == typeof(DateTime))
                    {
                        // Exceptions apply only to the first table; every other DateTime column
                        // becomes Utc, and the public wrapper passes no exceptions at all.
                        DataSetDateTime mode =
                            (i == 0 && exceptions.ContainsKey(dataColumn.ColumnName))
                                ? exceptions[dataColumn.ColumnName]
                                : DataSetDateTime.Utc;
                        if (warn)
                        {
                            var check = dataColumn.DateTimeMode;
                        }
                        dataColumn.DateTimeMode = mode;
                    }
                }
            }

            DataTable[] dtArray = (from t in itemDataSet.Tables.Cast<DataTable>() select t).ToArray();

            // The copy's reader returns its tables in the same order as the rebuilt tables, so
            // each result set fills the matching table; OverwriteChanges leaves the loaded rows
            // Unchanged.
            itemDataSet.Load(
                dataSet.CreateDataReader(),
                LoadOption.OverwriteChanges,
                dtArray);
        }

        /// <summary>
        /// Drops the fraction below one second rather than rounding, and keeps Kind: 10:15:30.900
        /// becomes 10:15:30.
        /// </summary>
        public static DateTime RoundDateToSecond(DateTime dateTime)
        {
            return new DateTime(dateTime.Year, dateTime.Month, dateTime.Day, dateTime.Hour, dateTime.Minute, dateTime.Second, dateTime.Kind);
        }

        public static string[] BreakDownSQLStatement(string inSQL)
        {
            // A backslash-escaped semicolon is swapped for a placeholder before the split and
            // restored as a bare semicolon afterwards, so "a;b\;c;" yields "a", "b;c" and an empty
            // final entry.
            string[] sqlStmt = inSQL.Replace(@"\;", "[ESCAPE-SEMICOLON]").Split(";".ToCharArray());

            for (int i = 0; i < sqlStmt.Length; i++)
            {
                sqlStmt[i] = sqlStmt[i].Replace("[ESCAPE-SEMICOLON]", ";");
            }
            return sqlStmt;
        }
    }
}
