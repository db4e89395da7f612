/*
 * Builds SQL statement text by string formatting: the table name, id, values and where clause are
 * written into the text exactly as passed. Every whereClause argument must contain its own WHERE
 * keyword, or be empty. The class also builds temporary tables from a DataTable's columns,
 * converting .NET type names to SQL Server column types.
 */
using System;
using System.Collections.Generic;

namespace DorbeRex.Search.DataAccess.DbImpl
{
    public class DbQueryStringProvider
    {
        public static String GetGetQuery(string table, int? id = null)
        {
            // For example, id 5 gives "SELECT * FROM T WHERE Id = 5", and a null id gives "SELECT
            // * FROM T " with no filter.
            var condition = id == null ? "" : "WHERE Id = " + id;
            var query = $"SELECT * FROM {table} {condition}";
            return query;
        }
       
        public static String GetUpdateQueryByFilter(string table, Dictionary<string, string> values,string whereClause)
        {
            List<string> columnValues = new List<string>();
            foreach (var column in values)
            {
                // Each value is inserted verbatim, so it must already be a SQL literal or a
                // parameter name, e.g. {"A","@a"} becomes "A = @a ". The parts are then joined
                // with commas.
                columnValues.Add(column.Key + " = " + column.Value + " ");
            }
            var query = $"UPDATE {table} SET {string.Join(",", columnValues)} {whereClause}"; 
            return query;
        }

        public static String GetDeleteQuery(string table, int id)
        {
            var query = $"DELETE FROM {table} WHERE Id = {id}";
            return query;
        }

        public static String GetDeleteTopByFilterQuery(int top, string table, string whereClause)
        {
            // DELETE TOP(n) removes at most n matching rows, with no guarantee which ones, since
            // DELETE TOP takes no ORDER BY.
            var query = $"DELETE TOP({top}) FROM {table} {whereClause}";
            return query;
        }

        public static String GetGetAllQuery(string table)
        {
            var query = $"SELECT * FROM {table}";
            return query;
        }

        public static String GetGetByFilterQuery(string table, string whereClause)
        {
            var query = $"SELECT * FROM {table} {whereClause}";
            return query;
        }

        public static String GetGetTopByFilterQuery(int top, string table, string whereClause)
        {
            // The whereClause comes last, so it can also carry an ORDER BY to decide which top
            // rows are returned.
            var query = $"SELECT TOP {top} * FROM {table} {whereClause}";
            return query;
        }

        public static String GetGetByFilterQuery(string table, IEnumerable<string> columns, string whereClause)
        {
            // Column names are joined with commas as given, e.g. ["Id","Title"] gives "SELECT
            // Id,Title FROM T ...".
            var query = $"SELECT {string.Join(",", columns)} FROM {table} {whereClause}";
            return query;
        }

        /// <summary>
        /// Rows of the left table with their match in the right one (if any); the filter comes last,
        /// e.g. "WHERE right.itemid IS NULL" for left rows without a match.
        /// </summary>
        public static String BuildLeftJoinQuery(string leftTable, string rightTable, string onClause, string whereClause)
        {
            return $"SELECT {leftTable}.* FROM {leftTable} LEFT JOIN {rightTable} ON {onClause} {whereClause}";
        }

        /// <summary>
        /// Drops and creates the temporary table with the DataTable's columns; a string column
        /// without a length gets nvarchar(4000).
        /// </summary>
        public static String CreateTemporaryTableQuery(string tempDbPrefix, string tableName, System.Data.DataTable dataTable)
        {
            var columns = new List<string>();
            foreach (System.Data.DataColumn column in dataTable.Columns)
                columns.Add($"[{column.ColumnName}] {NetType2SqlType(column.DataType.FullName, column.MaxLength > 0 ? column.MaxLength : 4000)}");
            // The existence check looks up the prefix plus the name, while DROP and CREATE use the
            // bare name, so the prefix must address the database holding that table.
            return $"IF OBJECT_ID('{tempDbPrefix}{tableName}') IS NOT NULL DROP TABLE {tableName}; CREATE TABLE {tableName} ({string.Join(", ", columns)})";
        }

        /// <summary>
        /// A name starting with "##" is returned unchanged; any other name gets "##" in front, e.g.
        /// "#x" becomes "###x".
        /// </summary>
        public static String EnsureTempTableName(string tableName)
        {

            if (!tableName.StartsWith("##"))
            {
                tableName = "##" + tableName;
            }
            return tableName;
        }

        public static string NetType2SqlType(string netType, int maxLength)
        {
			// A type name with no case below returns this empty string, so the column definition
			// ends up without a type.
			string sqlType = "";

            switch (netType)
            {
                case "System.Boolean":
                    sqlType = "[bit]";
                    break;

                case "System.Byte":
                    sqlType = "[tinyint]";
                    break;

                case "System.Int16":
                    sqlType = "[smallint]";
                    break;

                case "System.Int32":
                    sqlType = "[int]";
                    break;

                case "System.Int64":
                    sqlType = "[bigint]";
                    break;

                // varbinary(max) holds byte arrays of any length.
                case "System.Byte[]":
                    sqlType = "[varbinary] (max)";
                    break;

                case "System.Char[]":
                    // A char array maps to fixed-length nchar of the given length.
                    sqlType = "[nchar] (" + maxLength.ToString() + ")";
                    break;

                case "System.String":
                    // Only a length of exactly 1073741823 selects ntext; any other, e.g. 4000,
                    // gives nvarchar (4000).
                    if (maxLength == 1073741823)
                        sqlType = "[ntext]";
                    else
                        sqlType = "[nvarchar] (" + maxLength.ToString() + ")";
                    break;

                case "System.Single":
                    sqlType = "[real]";
                    break;

                case "System.Double":
                    sqlType = "[float]";
                    break;

                // decimal without precision means decimal(18,0) in SQL Server, which drops
                // fractional digits, so precision and scale are given.
                case "System.Decimal":
                    sqlType = "[decimal] (38, 10)";
                    break;

                case "System.DateTime":
                    sqlType = "[datetime2]";
                    break;

                case "System.Guid":
                    sqlType = "[uniqueidentifier]";
                    break;

                case "System.Object":
                    sqlType = "[sql_variant]";
                    break;
            }

            return sqlType;

        }
    }
}
