using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace RallaRen.Search.WebApp.Controllers.Common
{
    /// <summary>
    /// Checks the crawl log grid's filter and sort parameters before they reach the crawl log
    /// query: only the grid's columns and operators are accepted.
    /// </summary>
    public static class CrawlLogControllerHelper
    {
        // Grid column -> column of the cache database's items table.
        private static readonly Dictionary<string, string> Columns = new Dictionary<string, string>
        {
            { "status", "status" }, { "changeType", "changeType" }, { "timestamp", "lastupdate_d" },
            { "type", "isFolder" }, { "url", "url" }, { "processingTime", "processingTime" }
        };

        private static readonly string[] Operators = { "eq", "lt", "gt", "startswith", "doesnotstartwith", "contains", "doesnotcontain" };

        /// <summary>
        /// A filter is either {logic, filters: [...]} or {field, operator, value}.
        /// </summary>
        public static void ValidateFilters(dynamic filters)
        {
            var filter = (JObject)filters;
            if (filter["logic"] != null)
            {
                foreach (var inner in (JArray)filter["filters"] ?? new JArray())
                    ValidateFilters(inner);
                return;
            }
            var field = (string)filter["field"];
            if (field == null || !Columns.ContainsKey(field))
                throw new ArgumentException("Unsupported filter field '" + field + "'.");
            if (!Operators.Contains((string)filter["operator"]))
                throw new ArgumentException("Unsupported filter operator '" + filter["operator"] + "'.");
        }

        /// <summary>
        /// The sort is a JSON array of {field, dir} with dir "asc" or "desc".
        /// </summary>
        public static void ValidateSortParameter(string sort)
        {
            foreach (var item in JArray.Parse(sort))
            {
                var field = (string)item["field"];
                if (field == null || !Columns.ContainsKey(field))
                    throw new ArgumentException("Unsupported sort field '" + field + "'.");
                var dir = ((string)item["dir"] ?? "asc").ToLowerInvariant();
                if (dir != "asc" && dir != "desc")
                    throw new ArgumentException("Unsupported sort direction '" + dir + "'.");
            }
        }

        public static string GenerateOrderByField(string sort)
        {
            return string.Join(", ", JArray.Parse(sort).Select(item =>
                Columns[(string)item["field"]] + " " + ((string)item["dir"] ?? "asc").ToUpperInvariant()));
        }
    }
}
