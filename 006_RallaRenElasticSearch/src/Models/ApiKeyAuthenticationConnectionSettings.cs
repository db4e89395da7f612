/*
 * Connection settings holding an API key, which HttpClientBasedClient hands to
 * ApiKeyAuthenticationClientHandler.
 */
namespace RallaRen.Elasticsearch.Models
{
    public class ApiKeyAuthenticationConnectionSettings : ElasticConnectionSettings
    {
        public string ApiKey {get; set;}
        public ApiKeyAuthenticationConnectionSettings(string apiKey)
        {
            ApiKey = apiKey;
        }
    }
}
