using Newtonsoft.Json;

namespace RallaRen.MicrosoftSearch.Common.Models
{
    /// <summary>
    /// The full text of an external item; Type is "text" or "html".
    /// </summary>
    public class ExternalItemContent
    {
        [JsonProperty("type")]
        public string Type { get; set; }
        [JsonProperty("value")]
        public string Value { get; set; }
    }
}
