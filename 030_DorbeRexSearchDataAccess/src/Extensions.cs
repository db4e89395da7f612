/*
 * Turns any collection into SQL parameters plus their names, so the names can be written into
 * query text and the parameters added to a command.
 */
using System.Collections;
using System.Collections.Generic;
using Microsoft.Data.SqlClient;
using System.Runtime.CompilerServices;

namespace DorbeRex.Search.DataAccess
{
    static class Extensions
    {
        public static (
            IEnumerable<string> ParameterNames,
            IEnumerable<SqlParameter> Parameters)
            ToSqlParameters(this IEnumerable collection, [CallerLineNumber] int lineNumber = 0, [CallerMemberName] string memberName = "")
        {
            var paramNames = new List<string>();
            var parameters = new List<SqlParameter>();
            var index = 0;
            foreach (var item in collection)
            {
                // Names join the calling member and its call site, both filled in by the compiler,
                // with the item index, for example @prm_Load_42_0 and @prm_Load_42_1. An empty
                // collection gives two empty lists.
                var name = $"@prm_{memberName}_{lineNumber}_{index}";
                paramNames.Add(name);
                parameters.Add(new SqlParameter(name, item));
                index++;
            }

            return (paramNames, parameters);
        }
    }
}
