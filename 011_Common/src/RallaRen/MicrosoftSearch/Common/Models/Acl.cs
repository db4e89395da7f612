using Newtonsoft.Json;

namespace RallaRen.MicrosoftSearch.Common.Models
{
    /// <summary>
    /// One access entry of an external item: who (Type "user", "group", "everyone" or
    /// "externalGroup", and its id in Value) is granted or denied (AccessType "grant" or "deny").
    /// </summary>
    public class Acl
    {
        [JsonProperty("type")]
        public string Type { get; set; }
        [JsonProperty("value")]
        public string Value { get; set; }
        [JsonProperty("accessType")]
        public string AccessType { get; set; }
    }
}
