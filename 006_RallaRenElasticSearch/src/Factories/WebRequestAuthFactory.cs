/*
 * Maps the runtime type of the connection settings to an authentication handler. It checks for
 * basic, token and API-key settings in that order and falls back to a default handler for any
 * other settings.
 */
using RallaRen.Elasticsearch.Interfaces;
using RallaRen.Elasticsearch.Models;
using RallaRen.Elasticsearch.WebRequestHandlers;

namespace RallaRen.Elasticsearch.Factories
{
    public class WebRequestAuthFactory
    {
        public static IElasticWebRequestAuthManager GetAuthenticationHandler(ElasticConnectionSettings elasticConnectionSettings)
        {
            // The type checks run in sequence, so a settings object that matches more than one of
            // these types gets the handler of the first match.
            if(elasticConnectionSettings is BasicAuthenticationElasticConnectionSettings basicAuthenticationSettings)
            {
                return new BaseAuthWebRequestHandler(basicAuthenticationSettings.User, basicAuthenticationSettings.Password);
            }
            if(elasticConnectionSettings is TokenBasedAuthenticationConnectionSettings tokenBasedAuthenticationSettings)
            {
                return new TokenBasedAuthWebRequestHandler(tokenBasedAuthenticationSettings.GetTokenRequest);
            }
            if(elasticConnectionSettings is ApiKeyAuthenticationConnectionSettings apiKeyAuthenticationSettings)
            {
                return new ApiKeyAuthWebRequestHandler(apiKeyAuthenticationSettings.ApiKey);
            }

            return new DefaultAuthWebRequestHandler();
        }
    }
}
