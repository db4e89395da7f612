/*
 * Pairs a SQL filter fragment with its parameter names and values; both start empty, not null.
 */
using System.Collections.Generic;

namespace DorbeRex.Search.DataAccess.Filtering
{
    public class SqlFilterInfo
    {
        public string SqlFilter { get; set; } = "";
        public Dictionary<string, string> ParametersList { get; set; } = new Dictionary<string, string>();
    }

}
