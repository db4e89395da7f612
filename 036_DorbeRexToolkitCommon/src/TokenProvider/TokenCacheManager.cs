/*
 * Keeps two kinds of entries in MemoryCache.Default: access-token items under keys joined from
 * string parts, and one serialized MSAL token cache stored as bytes. Instances hold no state of
 * their own, so every TokenCacheManager reads and writes the same entries. EnableSerialization
 * attaches before and after hooks that load the MSAL cache from the stored bytes and save it back.
 * Entries are stored as not removable, and token freshness is checked when an item is read.
 */
using System;
using DorbeRex.Search.Logging;
using Microsoft.Identity.Client;
using System.Runtime.Caching;

namespace DorbeRex.Toolkit.Common.TokenProvider
{
    public class TokenCacheManager
    {
        /// <summary>
        /// One fixed key, so every MSAL cache wired through this class loads and overwrites the
        /// same stored bytes.
        /// </summary>
        private const string _cacheKey = "TokenCache";
        private static readonly ILogger _logger = LogManager.GetLogger(typeof(TokenCacheManager));

        public TokenCacheManager()
        {
        }

        public void EnableSerialization(ITokenCache tokenCache)
        {
            tokenCache.SetBeforeAccess(BeforeAccessNotification);
            tokenCache.SetAfterAccess(AfterAccessNotification);
        }

        /// <summary>
        /// Returns null on a miss or when 5 minutes or less remain. For example, an item with 4
        /// minutes left gives null and one with 6 minutes is returned.
        /// </summary>
        public AccessTokenCacheItem GetCachedAccessToken(string[] key)
        {
            AccessTokenCacheItem accessToken = null;
            // Parts are joined with "_", so {"app", "123", "graph"} becomes "app_123_graph"; an
            // entry of another type reads as null.
            var cacheResult = MemoryCache.Default.Get(string.Join("_", key)) as AccessTokenCacheItem;
            if (cacheResult != null)
            {
                if (cacheResult.ExpiresOn > DateTimeOffset.UtcNow.AddMinutes(5))
                {
                    accessToken = cacheResult;
                }
            }
            return accessToken;
        }

        /// <summary>
        /// Set replaces any existing entry stored under the same joined key.
        /// </summary>
        public void CacheAccessToken(string[] key, string accessToken, DateTimeOffset expiresOn)
        {
            var cacheItem = new AccessTokenCacheItem() { AccessToken = accessToken, ExpiresOn = expiresOn };
            MemoryCache.Default.Set(string.Join("_", key), cacheItem, GetCacheItemPolicy());
        }

        /// <summary>
        /// Runs before MSAL reads its cache, loading the stored bytes or null when none are stored.
        /// Errors are logged as warnings rather than thrown, so the token request proceeds.
        /// </summary>
        private void BeforeAccessNotification(TokenCacheNotificationArgs args)
        {
            try
            {
                var cacheItem = MemoryCache.Default.Get(_cacheKey);
                args.TokenCache.DeserializeMsalV3(cacheItem != null ? (byte[])cacheItem : null);
            }
            catch (Exception ex)
            {
                _logger.Warn($"[{nameof(TokenCacheManager)}][{nameof(BeforeAccessNotification)}]", ex);
            }
        }

        private void AfterAccessNotification(TokenCacheNotificationArgs args)
        {
            try
            {
                _logger.Trace($"[{nameof(TokenCacheManager)}][{nameof(AfterAccessNotification)}]HasStateChanged:{args.HasStateChanged}");
                // Writes back only when MSAL reports a change, so unchanged reads do not rewrite
                // the stored entry.
                if (args.HasStateChanged)
                {
                    var cacheData = args.TokenCache.SerializeMsalV3();
                    MemoryCache.Default.Set(_cacheKey, cacheData, GetCacheItemPolicy());
                }
            }
            catch (Exception ex)
            {
                _logger.Warn($"[{nameof(TokenCacheManager)}][{nameof(AfterAccessNotification)}]", ex);
            }
        }

        /// <summary>
        /// NotRemovable priority keeps entries from being dropped under memory pressure, and no
        /// expiration time is set. The callback only logs why an entry left the cache, at Warn
        /// level for evictions and Trace otherwise.
        /// </summary>
        private CacheItemPolicy GetCacheItemPolicy()
        {
            CacheItemPolicy cacheItemPolicy = new CacheItemPolicy();
            cacheItemPolicy.Priority = System.Runtime.Caching.CacheItemPriority.NotRemovable;
            cacheItemPolicy.RemovedCallback = (arguments) =>
            {
                string reason;
                switch (arguments.RemovedReason)
                {
                    case CacheEntryRemovedReason.Expired:
                        reason = $"Item timeout has expired. Expiration date set to: {cacheItemPolicy.SlidingExpiration}";
                        _logger.Trace($"[{nameof(TokenCacheManager)}]Item with key {arguments.CacheItem.Key} was removed from cache. Reason: {reason}");
                        break;

                    case CacheEntryRemovedReason.Evicted:
                        reason = "Item removed due to memory restrictions";
                        _logger.Warn($"[{nameof(TokenCacheManager)}]Item with key {arguments.CacheItem.Key} was removed from cache. Reason: {reason}");
                        break;

                    case CacheEntryRemovedReason.Removed:
                        reason = arguments.RemovedReason.ToString();
                        _logger.Trace($"[{nameof(TokenCacheManager)}]Item with key {arguments.CacheItem.Key} was removed from cache. Reason: {reason}");
                        break;

                    default:
                        reason = arguments.RemovedReason.ToString();
                        _logger.Trace($"[{nameof(TokenCacheManager)}]Item with key {arguments.CacheItem.Key} was removed from cache. Reason: {reason}");
                        break;
                }
            };
            return cacheItemPolicy;
        }
    }
}
