/*
 * Deserialization target for a token response, mapping the snake_case token_type and access_token
 * JSON fields to properties.
 */
using Newtonsoft.Json;

namespace RallaRen.Connectors.AzureBlob.Business.Models
{
    public class AccessTokenResult
    {
        [JsonProperty(PropertyName = "token_type")]
        public string TokenType { get; set; }

        [JsonProperty(PropertyName = "access_token")]
        public string AccessToken { get; set; }

    }
}
