/*
 * Deserializes an Okta group from JSON. Newtonsoft calls the marked constructor with the id and
 * profile, the profile name becomes the display identifier, and the group is never marked
 * disabled. A missing profile leaves both names null.
 */
using RallaRen.Search.Security.Interfaces;
using Newtonsoft.Json;

namespace RallaRen.Search.Security.OktaDirectory
{
    public class OktaGroup : OktaIdentity, IGroup
    {
        [JsonProperty("profile")]
        public OktaGroupProfile Profile { get; set; }

        [JsonConstructor]
        public OktaGroup([JsonProperty("id")] string id, [JsonProperty("profile")] OktaGroupProfile profile) : base(id, profile?.Name, false)
        {
            Profile = profile;
        }

        public string DisplayName => Profile?.Name;
    }

    public class OktaGroupProfile
    {
        [JsonProperty("name")]
        public string Name { get; set; }
    }
}
