/*
 * Produces a Bearer Authorization value by calling the token delegate on every request; a null
 * delegate yields "Bearer " with no token.
 */
using RallaRen.Elasticsearch.Interfaces;
using System;

namespace RallaRen.Elasticsearch.WebRequestHandlers
{
    public class TokenBasedAuthWebRequestHandler : IElasticWebRequestAuthManager
    {
        private readonly Func<string> _getToken;

        public TokenBasedAuthWebRequestHandler(Func<string> getToken)
        {
            _getToken = getToken;
        }

        public string GetAuthenticationHeader()
        {
            return $"Bearer {_getToken?.Invoke()}";
        }
    }
}
