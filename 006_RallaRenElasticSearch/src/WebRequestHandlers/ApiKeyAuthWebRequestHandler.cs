/*
 * Produces the Authorization value "ApiKey " followed by the stored key for the HttpWebRequest
 * client.
 */
using RallaRen.Elasticsearch.Interfaces;

namespace RallaRen.Elasticsearch.WebRequestHandlers
{
    public class ApiKeyAuthWebRequestHandler : IElasticWebRequestAuthManager
    {
        private readonly string _apiKey;

        public ApiKeyAuthWebRequestHandler(string apiKey)
        {
            _apiKey = apiKey;
        }

        public string GetAuthenticationHeader()
        {
            return "ApiKey " + _apiKey;
        }
    }
}
