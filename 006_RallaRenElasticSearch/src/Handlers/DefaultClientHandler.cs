/*
 * Handler for connections without credentials: the hash is always 0, and HasAuthenticationSet
 * being true keeps HttpClientBasedClient from asking for a header.
 */
using System.Net.Http.Headers;

namespace RallaRen.ElasticSearch.Handlers
{
    public class DefaultClientHandler : ElasticClientHandlerBase
    {
        public override int CredentialsHash => 0;

        public override bool HasAuthenticationSet => true;

        public override AuthenticationHeaderValue GetAuthenticationHeader()
        {
            throw new System.NotSupportedException();
        }
    }
}
