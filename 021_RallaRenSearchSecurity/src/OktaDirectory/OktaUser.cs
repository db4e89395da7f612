/*
 * Builds a user from Okta JSON, where Json.NET calls the attributed constructor with id, status
 * and profile.
 */
using RallaRen.Search.Security.Interfaces;
using Newtonsoft.Json;

namespace RallaRen.Search.Security.OktaDirectory;

public class OktaUser : OktaIdentity, IUser
{
    /// <summary>
    /// Login goes to the base constructor and is null when profile is missing. Any status other
    /// than exactly "ACTIVE", such as "SUSPENDED", marks the user disabled.
    /// </summary>
    [JsonConstructor]
    public OktaUser(
        [JsonProperty("id")] string id,
        [JsonProperty("status")] string status,
        [JsonProperty("profile")] OktaUserProfile profile)
        : base(id, profile?.Login, disabled: status != "ACTIVE")
    {
        Profile = profile;
        Status = status;
    }

    [JsonProperty("profile")]
    public OktaUserProfile Profile { get; set; }

    [JsonProperty("status")]
    public string Status { get; set; }
    /// <summary>
    /// Reads Profile on each call, so it is null while Profile is null.
    /// </summary>
    public string DisplayName => Profile?.DisplayName;
}

public class OktaUserProfile
{
    [JsonProperty("login")]
    public string Login { get; set; }

    [JsonProperty("displayName")]
    public string DisplayName { get; set; }
}
