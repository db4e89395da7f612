/*
 * Supplies a Bearer authorization header whose token comes from the stored function. The function
 * is invoked anew on each GetAuthenticationHeader call, so a changed token is picked up without
 * rebuilding the handler; the credentials hash is reported as zero.
 */
using RallaRen.ElasticSearch.Handlers;
using System;
using System.Net.Http.Headers;

namespace RallaRen.Elasticsearch.Handlers
{
    public class TokenBasedAuthenticationClientHandler : ElasticClientHandlerBase
    {
        private Func<string> _getTokenRequest;

        public TokenBasedAuthenticationClientHandler(Func<string> getTokenRequest)
        {
            _getTokenRequest = getTokenRequest;
        }

        public override AuthenticationHeaderValue GetAuthenticationHeader()
        {
            return new AuthenticationHeaderValue("Bearer", _getTokenRequest.Invoke());
        }

        public override bool HasAuthenticationSet => false;

        public override int CredentialsHash => 0;
    }
}
