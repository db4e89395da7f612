using Newtonsoft.Json;

namespace RallaRen.MicrosoftSearch.Common.Models
{
    /// <summary>
    /// An external connection of the search service. State is "draft", "ready", "obsolete" or
    /// "limitExceeded".
    /// </summary>
    public class Connection
    {
        [JsonProperty("id")]
        public string Id { get; set; }
        [JsonProperty("name")]
        public string Name { get; set; }
        [JsonProperty("description")]
        public string Description { get; set; }
        [JsonProperty("state", NullValueHandling = NullValueHandling.Ignore)]
        public string State { get; set; }
        [JsonProperty("activitySettings", NullValueHandling = NullValueHandling.Ignore)]
        public ActivitySettings ActivitySettings { get; set; }
    }
}
