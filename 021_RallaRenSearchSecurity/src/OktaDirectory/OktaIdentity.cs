/*
 * Holds an identity's internal id, display identifier and disabled flag, set once through the
 * constructor. Only the internal id is bound to the JSON "id" property.
 */
using RallaRen.Search.Security.Interfaces;
using Newtonsoft.Json;

namespace RallaRen.Search.Security.OktaDirectory
{
    public class OktaIdentity : IIdentity
    {
        public OktaIdentity(string id, string displayIdentifier, bool disabled)
        {
            InternalIdentifier = id;
            DisplayIdentifier = displayIdentifier;
            Disabled = disabled;
        }

        [JsonProperty("id")]
        public string InternalIdentifier { get; }
        public string DisplayIdentifier { get; }
        public bool Disabled { get; }
    }
}
