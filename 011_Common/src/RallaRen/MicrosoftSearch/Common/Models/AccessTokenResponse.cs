using Newtonsoft.Json;

namespace RallaRen.MicrosoftSearch.Common.Models
{
    /// <summary>
    /// The token endpoint's answer to a client-credentials request.
    /// </summary>
    public class AccessTokenResponse
    {
        [JsonProperty("access_token")]
        public string AccessToken { get; set; }
        /// <summary>Seconds until the token expires.</summary>
        [JsonProperty("expires_in")]
        public long ExpiresIn { get; set; }
    }
}
