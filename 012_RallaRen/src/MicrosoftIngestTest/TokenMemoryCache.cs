/*
 * Caches OAuth access token responses in the process-wide default MemoryCache, keyed by client id
 * and tenant id, so callers can reuse a token until shortly before it expires. A lookup returns
 * the stored response or null. Adding a response stores it under the same key format with an
 * absolute expiration. A removal callback logs why each entry left the cache.
 */
using System;
using RallaRen.MicrosoftSearch.Common.Models;
using DorbeRex.Search.Logging;
using System.Runtime.Caching;
using System.Diagnostics;

namespace MicrosoftIngestTest
{
    public class TokenMemoryCache
    {
        /// <summary>
        /// This is static and points at MemoryCache.Default, a single process-wide cache, so every
        /// TokenMemoryCache instance reads and writes the same entries.
        /// </summary>
        private static MemoryCache _memoryCache = MemoryCache.Default;
        private static readonly ILogger _logger = LogManager.GetLogger(typeof(TokenMemoryCache));

        public AccessTokenResponse GetAccessTokenFromCache(string clientId, string tenantId)
        {
            // This key must match the one built in AddAccessTokenToCache. A missing or expired
            // entry, or one that is not an AccessTokenResponse, yields null.
            var accessTokenKey = $"AccessToken_{clientId}_{tenantId}";

            if (_memoryCache.Get(accessTokenKey) is AccessTokenResponse accessTokenResponse)
            {
                return accessTokenResponse;
            }            

            return null;
        }

        public void AddAccessTokenToCache(AccessTokenResponse accessTokenResponse, string clientId, string tenantId)
        {
            _logger.Debug($"[AddAccessTokenToCache] Adding access token for tenant id: '{tenantId}', client id: '{clientId}' to the memory cache. Access token will expire in {accessTokenResponse.ExpiresIn} seconds.");

            var accessTokenKey = $"AccessToken_{clientId}_{tenantId}";
            var item = new CacheItem(accessTokenKey, accessTokenResponse);

            // Get the expiration time on the access token.
            var cachePolicy = GetCacheItemPolicy(accessTokenResponse.ExpiresIn - 600); // Request a new token 10 minutes before the last one expires from the cache.

            // For ExpiresIn 3600 the entry expires 3000 seconds from now. Set replaces any entry
            // already stored under the same key.
            _memoryCache.Set(item, cachePolicy);
        }

        private CacheItemPolicy GetCacheItemPolicy(long expiresIn)
        {
            var cip = new CacheItemPolicy();
            cip.AbsoluteExpiration = DateTimeOffset.Now.AddSeconds(expiresIn);
            cip.Priority = CacheItemPriority.Default;
            // The callback only logs. It captures cip so that the Expired message can report the
            // deadline that was set.
            cip.RemovedCallback = new CacheEntryRemovedCallback((arguments) =>
            {
                string reason;
                switch (arguments.RemovedReason)
                {
                    case CacheEntryRemovedReason.Expired:
                        reason = $" Item timeout has expired. Expiration date set to: {cip.AbsoluteExpiration}";
                        break;
                    case CacheEntryRemovedReason.Evicted:
                        reason = $" Item removed due to memory restrictions. Physical memory limit set to: {_memoryCache.PhysicalMemoryLimit}% . Cache size limit: {_memoryCache.CacheMemoryLimit} bytes.";
                        break;
                    case CacheEntryRemovedReason.Removed:
                        reason = $" Item has been removed from cache by the Connector.";
                        break;
                    default:
                        reason = arguments.RemovedReason.ToString();
                        break;
                }
                _logger.Debug("[RemovedCallback] " + reason);
            });

            return cip;
        }
    }
}
