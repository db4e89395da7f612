/*
 * Pulls column names out of SQL text by plain string scanning. ExtractFirstQuery keeps the part
 * before any UNION. GetFieldsList cuts out the upper-cased select list between SELECT (or
 * DISTINCT) and FROM. ExtractFields then strips function calls and comments from that list and
 * reduces each entry to its alias or bare column name.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DorbeRex.Toolkit.Common
{
    public static class SQLStringExtensions
    {
        /// <summary>
        /// The match needs spaces on both sides and a position above zero; "SELECT A FROM T UNION
        /// SELECT B FROM U" yields "SELECT A FROM T".
        /// </summary>
        public static string ExtractFirstQuery(this string sql)
        {
            var unionIndex = sql.ToUpper().IndexOf(" UNION ");
            return unionIndex > 0 ? sql.Substring(0, unionIndex) : sql;
        }

        /// <summary>
        /// Returns upper-cased text. Example: "select distinct a, b from t" is cut at FROM to
        /// "SELECT DISTINCT A, B ", then read from after " DISTINCT " and trimmed to "A, B".
        /// </summary>
        public static string GetFieldsList(this string sql)
        {
            sql = sql.ToUpper();
            var fromClauseStartIndex = sql.IndexOf("FROM ");

            if (fromClauseStartIndex < 0)
                throw new ApplicationException("Unrecognized SQL Statement: From Clause Missing");

            sql = sql.Substring(0, fromClauseStartIndex);
            var selectStartIndex = sql.IndexOf("SELECT ");
            if (selectStartIndex < 0) throw new ApplicationException("Unrecognized SQL Statement: Select Clause Missing");

            var distinctIndex = sql.IndexOf(" DISTINCT ");

            var fieldsStartIndex = ((distinctIndex < 0)
                ? selectStartIndex + "SELECT ".Length
                : distinctIndex + " DISTINCT ".Length);
            var fieldsList = sql.Substring(fieldsStartIndex).Trim();

            return fieldsList;
        }

        public static IEnumerable<string> ExtractFields(this string fieldsList)
        {
            // Example: "T.ID, COUNT(X) AS N, NAME" becomes "T.ID, AS N, NAME" once function calls
            // are removed, then yields ID, N and NAME. An entry that still holds a space after
            // alias handling yields the marker INVALID_FIELD_DURING_PARSING. The per-entry steps
            // run lazily, when the result is enumerated.
            return RemoveFunctionCalls(fieldsList.ToUpper())
                .Split(',')
                .Where(f => !string.IsNullOrWhiteSpace(f))
                .Select(f => RemoveComments(f))
                .Select(f => TextAfterIfFound(f, " AS ").Trim())
                .Select(f => f.Contains(" ") ? "INVALID_FIELD_DURING_PARSING" : TextAfterIfFound(f, "."));
        }

        private static string TextAfterIfFound(this string value, string search)
        {
            var searchIndex = value.IndexOf(search);
            return searchIndex > -1 ? value.Substring(searchIndex + search.Length) : value;
        }

        /// <summary>
        /// Removes calls innermost first: each pass takes the first ")" and the last "(" before it.
        /// "A, F(G(X)), B" becomes "A, F(), B", then "A,, B", and ExtractFields drops the resulting
        /// empty entry. A ")" with no earlier "(" throws.
        /// </summary>
        private static string RemoveFunctionCalls(this string value)
        {
            if (string.IsNullOrWhiteSpace(value) || !value.Contains(")"))
                return value;

            var indexOfFirstFuncStart = -1;
            var indexOfFirstFuncEnd = value.IndexOf(")");
            do
            {
                var tempIndex = value.Substring(0, indexOfFirstFuncEnd).LastIndexOf("(");
                if (tempIndex < 0)
                    throw new ApplicationException("Invalid Statement");

                indexOfFirstFuncStart = tempIndex;

                value = GetFieldsBeforeFunction(value.Substring(0, indexOfFirstFuncStart))
                        + value.Substring(indexOfFirstFuncEnd + 1);

                indexOfFirstFuncEnd = value.IndexOf(")");

            } while (indexOfFirstFuncEnd > -1);

            return value;
        }

        /// <summary>
        /// Keeps text up to and including the enclosing "(" or the last comma, which drops the
        /// function name. Returns empty when the call was the first field.
        /// </summary>
        private static string GetFieldsBeforeFunction(string strBeforeFunction)
        {
            if (string.IsNullOrEmpty(strBeforeFunction))
                return string.Empty;

            var lastOpenParentheseIndex = strBeforeFunction.LastIndexOf("(");
            if (lastOpenParentheseIndex > -1)
                return strBeforeFunction.Substring(0, lastOpenParentheseIndex + 1);

            var lastCommaIndex = strBeforeFunction.LastIndexOf(",");
            return lastCommaIndex > -1 ? strBeforeFunction.Substring(0, lastCommaIndex + 1) : string.Empty;
        }

        private static string RemoveComments(this string value)
        {
            if (string.IsNullOrWhiteSpace(value) || !value.Contains("/*") || !value.Contains("*/"))
                return value;

            var indexOfFirstCommentEnd = value.IndexOf("*/");
            do
            {
                var tempIndex = value.Substring(0, indexOfFirstCommentEnd).LastIndexOf("/*");
                if (tempIndex < 0)
                    throw new ApplicationException("Invalid Statement");
                
                value = value.Substring(0, tempIndex) + value.Substring(indexOfFirstCommentEnd + 2);

                indexOfFirstCommentEnd = value.IndexOf("*/");

            } while (indexOfFirstCommentEnd > -1);

            return value;
        }
    }
}
