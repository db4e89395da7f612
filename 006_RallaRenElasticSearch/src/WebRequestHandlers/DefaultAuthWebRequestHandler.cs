/*
 * Returns an empty header, which makes HttpWebRequestBasedClient send no Authorization header.
 */
using RallaRen.Elasticsearch.Interfaces;

namespace RallaRen.Elasticsearch.WebRequestHandlers
{
    public class DefaultAuthWebRequestHandler : IElasticWebRequestAuthManager
    {
        public string GetAuthenticationHeader()
        {
            return string.Empty;
        }
    }
}
