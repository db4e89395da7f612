/*
 * Reads only the issuer field from an OpenID configuration document.
 */
using Newtonsoft.Json;

namespace RallaRen.Connectors.AzureBlob.Business.Models
{
    public class OpenIdResponse
    {
        [JsonProperty("issuer")]
        public string Issuer { get; set; }
    }
}
