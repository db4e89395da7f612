using System.Collections.Generic;
using Newtonsoft.Json;

namespace RallaRen.MicrosoftSearch.Common.Models
{
    /// <summary>
    /// The search schema of a connection: the properties its items carry.
    /// </summary>
    public class Schema
    {
        [JsonProperty("baseType")]
        public string BaseType { get; set; } = "microsoft.graph.externalItem";
        [JsonProperty("properties")]
        public List<SchemaProperty> Properties { get; set; } = new List<SchemaProperty>();
    }

    public class SchemaProperty
    {
        [JsonProperty("name")]
        public string Name { get; set; }
        /// <summary>
        /// "string", "int64", "double", "dateTime", "boolean" or one of their collections.
        /// </summary>
        [JsonProperty("type")]
        public string Type { get; set; }
        [JsonProperty("isSearchable")]
        public bool IsSearchable { get; set; }
        [JsonProperty("isRetrievable")]
        public bool IsRetrievable { get; set; }
        [JsonProperty("isQueryable")]
        public bool IsQueryable { get; set; }
        [JsonProperty("isRefinable")]
        public bool IsRefinable { get; set; }
        [JsonProperty("isExactMatchRequired")]
        public bool IsExactMatchRequired { get; set; }
        [JsonProperty("labels", NullValueHandling = NullValueHandling.Ignore)]
        public List<string> Labels { get; set; }
    }
}
