/*
 * HttpClientHandler base for the credential handlers, adding a credentials hash, an
 * already-authenticated flag and an Authorization header factory.
 */
using System.Net.Http;
using System.Net.Http.Headers;

namespace RallaRen.ElasticSearch.Handlers
{
    public abstract class ElasticClientHandlerBase : HttpClientHandler
    {
        public abstract int CredentialsHash { get; }

        public abstract bool HasAuthenticationSet { get; }

        public abstract AuthenticationHeaderValue GetAuthenticationHeader();
    }
}
