/*
 * Supplies an authentication header value, as a string, for outgoing web requests.
 */
namespace RallaRen.Elasticsearch.Interfaces
{
    public interface IElasticWebRequestAuthManager
    {
        string GetAuthenticationHeader();
    }
}
