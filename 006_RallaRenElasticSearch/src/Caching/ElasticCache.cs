/*
 * Caches the detected Elasticsearch version for each server address, so repeated lookups can skip
 * a server call. TryGetElasticVersion returns a stored value when one exists. Otherwise it asks
 * the client for the version and stores the result with a 24-hour sliding expiration.
 */
using RallaRen.Elasticsearch.Clients;
using RallaRen.Elasticsearch.Models;
using System.Runtime.Caching;

namespace RallaRen.Elasticsearch.Caching
{
    public class ElasticCache
    {
        /// <summary>
        /// Static, so all callers in the process share one cache, keyed by the address string.
        /// </summary>
        private static readonly MemoryCache elasticVersionCache = new MemoryCache("ElasticVersionCache");
        public static ElasticVersion TryGetElasticVersion(ElasticClientBase baseClient)
        {           
            // A null address is never stored, so a client without one queries the server on every
            // call.
            if (baseClient.ElasticAddress != null && elasticVersionCache.Contains(baseClient.ElasticAddress))
            {
                object cachedValue = elasticVersionCache.Get(baseClient.ElasticAddress);
                if (cachedValue != null)
                {
                    return ((ElasticVersion)cachedValue);
                }
            }

            // get version and save version in cache
            ElasticVersion v = baseClient.GetVersion();
            SetElasticVersionInCache(baseClient.ElasticAddress, v, new CacheItemPolicy { SlidingExpiration = System.TimeSpan.FromHours(24) });
            return v;

        }

        public static void SetElasticVersionInCache(string elasticAddress, ElasticVersion version, CacheItemPolicy cachePolicy)
        {
            if (elasticAddress != null)
            {
                elasticVersionCache.Set(elasticAddress, version, cachePolicy);
            }
        }
    }
}
