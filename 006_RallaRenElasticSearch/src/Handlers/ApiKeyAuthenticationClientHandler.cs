/*
 * Supplies an ApiKey authorization header whose value is the key stored at construction, passed
 * through unchanged. It reports a credentials hash of zero and no authentication set to the shared
 * client cache.
 */
using RallaRen.ElasticSearch.Handlers;
using System.Net.Http;
using System.Net.Http.Headers;

namespace RallaRen.Elasticsearch.Handlers
{
    public class ApiKeyAuthenticationClientHandler : ElasticClientHandlerBase
    {
        private readonly string _apiKey;

        public ApiKeyAuthenticationClientHandler(string apiKey)
        {
            _apiKey = apiKey;
        }

        public override AuthenticationHeaderValue GetAuthenticationHeader()
        {
            return new AuthenticationHeaderValue("ApiKey", _apiKey);
        }

        public override int CredentialsHash => 0;

        public override bool HasAuthenticationSet => false;
    }
}
