/*
 * Builds a version-specific Elasticsearch client. The settings are wrapped in a requests manager,
 * and a temporary base client looks up the server version through the cache. That version then
 * picks the V5 or V7 client, which shares the same manager.
 */
using RallaRen.Elasticsearch.Clients;
using RallaRen.Elasticsearch.Interfaces;
using RallaRen.Elasticsearch.Managers;
using RallaRen.Elasticsearch.Models;
using RallaRen.Elasticsearch.Caching;

namespace RallaRen.Elasticsearch.Factories
{
    public static class ElasticClientFactory
    {
        public static IElasticClient GetElasticClient
            (ElasticConnectionSettings elasticConnectionSettings)
        {
            return GetElasticClient
                (new ElasticRequestsManager(elasticConnectionSettings));
        }

        public static IElasticClient GetElasticClient(IElasticRequestsManager webRequestsManager)
        {
            var elasticVersion = ElasticCache.TryGetElasticVersion(new ElasticClientBase(webRequestsManager, null));

            // Any version other than V5 gets the V7 client, including a version the cache could
            // not determine.
            switch (elasticVersion)
            {
                case ElasticVersion.V5:
                    return new ElasticClientV5(webRequestsManager);
                case ElasticVersion.V7:
                    return new ElasticClientV7(webRequestsManager);
                default:
                    return new ElasticClientV7(webRequestsManager);
            }
        }
    }

}
