/*
 * Picks the HTTP transport from the connection settings: when the UseHttpWebRequests flag is set
 * it builds the HttpWebRequest-based client, otherwise the HttpClient-based one, each from the
 * same settings.
 */
using RallaRen.Elasticsearch.Interfaces;
using RallaRen.Elasticsearch.Models;
using RallaRen.Elasticsearch.WebClients;

namespace RallaRen.Elasticsearch.Factories
{
    public static class WebClientFactory
    {
        public static IWebClient GetWebClient(ElasticConnectionSettings elasticConnectionSettings)
        {
            if (elasticConnectionSettings.UseHttpWebRequests)
            {
                return new HttpWebRequestBasedClient(elasticConnectionSettings);
            }
            else
            {
                return new HttpClientBasedClient(elasticConnectionSettings);
            }
        }
    }
}
