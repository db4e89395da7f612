/*
 * Keeps directory data for one Azure AD client and tenant in a process-wide MemoryCache: an access
 * token that expires with the token, user metadata kept for 30 minutes, and per-type entity
 * indexes with a sliding lifetime. Keys combine client id and tenant, and the token and metadata
 * keys also carry a SHA-256 fingerprint of the secret, so instances built with equal values share
 * entries. Loaders call CacheBeginLoading, then AddEntitiesToCache in batches, then
 * CacheEndLoading. CacheIsLoaded reports true once an index entry exists and no load is marked,
 * and lookups go through GetEntityByAttributeFromCache.
 */
using Newtonsoft.Json;
using DorbeRex.Search.Logging;
using RallaRen.Search.Security.AzureActiveDirectory;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.Caching;
using System.Security.Cryptography;
using System.Text;
using DorbeRex.Search.DataAccess;
using Microsoft.Identity.Client;

namespace RallaRen.Search.Security
{
    public class TargetDirectoryMemoryCache
    {
        /// <summary>
        /// Static, so every instance in the process reads and writes the same cache; only the keys
        /// keep clients and tenants apart.
        /// </summary>
        private static MemoryCache _memoryCache = new MemoryCache("TargetDirectoryMemoryCache", null);
        private static readonly ILogger _logger = LogManager.GetLogger(typeof(TargetDirectoryMemoryCache));
        private string _clientId;
        private string _clientSecret;
        private string _tenantId;
        readonly string AUTH_RESULT_KEY_PREFIX = "AAD_AUTH_RESULT";
        readonly string USER_METADATA_KEY_PREFIX = "USER_METADATA";
        private string _aadAuthCacheKey;
        private string _userMetadataKey;

        /// <summary>
        /// Loading flags are keyed by the entity cache key, so a load in progress for one tenant
        /// shows as loading only for that client and tenant.
        /// </summary>
        private static Hashtable _loading = Hashtable.Synchronized(new Hashtable());

        public TargetDirectoryMemoryCache(string clientId, string clientSecret, string tenantId)
        {
            this._clientId = clientId;
            this._clientSecret = clientSecret;
            this._tenantId = tenantId;
            // Hashing keeps the raw secret out of the key while still telling secrets apart. The
            // token key takes the form AAD_AUTH_RESULT_<client>_<base64 hash>_<tenant>, so a
            // different secret gets a separate token and metadata entry.
            string secretFingerprint = GetSecretFingerprint(this._clientSecret);
            this._aadAuthCacheKey = this.AUTH_RESULT_KEY_PREFIX + "_" + this._clientId + "_" + secretFingerprint + "_" + this._tenantId;
            this._userMetadataKey = this.USER_METADATA_KEY_PREFIX + "_" + this._clientId + "_" + secretFingerprint + "_" + this._tenantId;
        }

        private static string GetSecretFingerprint(string secret)
        {
            // A null secret gives an empty fingerprint, so the keys can still be built.
            if (secret == null)
                return string.Empty;
            using (var sha = SHA256.Create())
                return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(secret)));
        }

        /// <summary>
        /// Makes a fresh policy for each Set. The removal callback only logs why an entry left,
        /// reading the policy's expiry and the cache's memory limits at that moment.
        /// </summary>
        private CacheItemPolicy InitializeCacheItemPolicy()
        {
            var cip = new CacheItemPolicy();
            cip.Priority = CacheItemPriority.Default;
            cip.RemovedCallback = new CacheEntryRemovedCallback(
                     (CacheEntryRemovedArguments arguments) =>
                     {
                         switch (arguments.RemovedReason)
                         {
                             case CacheEntryRemovedReason.Expired:
                                 _logger.Debug(string.Format("[RemovedCallback] Item timeout has expired. Expiration date set to: {0}", cip.AbsoluteExpiration));
                                 break;
                             case CacheEntryRemovedReason.Evicted:
                                 _logger.Warn(string.Format("[RemovedCallback] Item removed due to memory restrictions. Physical memory limit set to: {0}% . Cache size limit: {1} bytes.", _memoryCache.PhysicalMemoryLimit, _memoryCache.CacheMemoryLimit));
                                 break;
                             case CacheEntryRemovedReason.Removed:
                                 _logger.Debug("[RemovedCallback] Item " + arguments.CacheItem.Key + " has been removed from cache by ConnectivityHub.");
                                 break;
                             default:
                                 _logger.Debug(arguments.RemovedReason.ToString());
                                 break;
                         }
                     });
            return cip;
        }

        public AuthenticationResult GetAADAuthResultFromCache()
        {
            return _memoryCache.Get(this._aadAuthCacheKey) as AuthenticationResult;
        }
        public AADGraphUserMetadataInfo GetUserMetadataFromCache()
        {
            return _memoryCache.Get(this._userMetadataKey) as AADGraphUserMetadataInfo;
        }
        public void AddAADAuthResultToCache(AuthenticationResult accessTokenResponse)
        {
            _logger.Debug(string.Format(
                "[AddAADAuthResultToCache] Adding access token for tenant id: '{0}', client id: '{1}' to the memory cache. Access token will expire at {2}.",
                this._tenantId,
                this._clientId,
                accessTokenResponse.ExpiresOn));

            CacheItem accessTokenCacheItem = new CacheItem(this._aadAuthCacheKey, accessTokenResponse);
            CacheItemPolicy cacheItemPolicy = this.InitializeCacheItemPolicy();
            // The token entry expires exactly when the token does, so after that
            // GetAADAuthResultFromCache returns null and AADAuthCacheEntryExists turns false.
            cacheItemPolicy.AbsoluteExpiration = accessTokenResponse.ExpiresOn;
            _memoryCache.Set(accessTokenCacheItem, cacheItemPolicy);
        }
        public void AddUserMetadataToCache(AADGraphUserMetadataInfo userMetadataInfo)
        {
            _logger.Debug(
                "[AddUserMetadataToCache] Adding user metadata for tenant id: '" +
                this._tenantId +
                "', client id: '" +
                this._clientId +
                "' to the memory cache.");

            CacheItem userMetadataCacheItem = new CacheItem(this._userMetadataKey, userMetadataInfo);
            CacheItemPolicy cacheItemPolicy = this.InitializeCacheItemPolicy();
            // Metadata lives 30 minutes from now. Set replaces any earlier entry along with its
            // expiry.
            cacheItemPolicy.AbsoluteExpiration = new DateTimeOffset(DateTime.Now.AddMinutes(30));
            _memoryCache.Set(userMetadataCacheItem, cacheItemPolicy);
        }

        public void RemoveAADAuthResultFromCache()
        {
            _logger.Debug("[RemoveAADAuthResultFromCache] Removing access token for tenant id: '" + this._tenantId + "', client id: '" + this._clientId + "' from the memory cache.");
            _memoryCache.Remove(this._aadAuthCacheKey);
        }

        public bool AADAuthCacheEntryExists
        {
            get
            {
                return this.GetAADAuthResultFromCache() != null;
            }
        }

        /// <summary>
        /// Marks T's index as loading for this client and tenant. The flag lives in a static table,
        /// so other instances with the same client and tenant see it too.
        /// </summary>
        public void CacheBeginLoading<T>() where T : AADIdentity
        {
            // Hashtable.Add throws if this cache is already marked as loading, so two overlapping
            // begins fail instead of nesting.
            _loading.Add(GetEntityCacheKey<T>(), typeof(T).FullName);
        }

        /// <summary>
        /// Hashtable.Remove does not throw when no flag is set, so an extra end call changes
        /// nothing.
        /// </summary>
        public void CacheEndLoading<T>() where T : AADIdentity
        {
            _loading.Remove(GetEntityCacheKey<T>());
        }

        public bool CacheIsLoaded<T>() where T : AADIdentity
        {
            var key = GetEntityCacheKey<T>();
            var entityCache = _memoryCache.Get(key);
            // An index still being filled counts as not loaded, even though partial data is
            // already in the cache.
            bool isLoaded = entityCache != null && !_loading.ContainsKey(key);

            return isLoaded;
        }

        public bool CacheIsLoading<T>() where T : AADIdentity
        {
            return _loading.ContainsKey(GetEntityCacheKey<T>());
        }

        public void CacheKeepAlive<T>() where T : AADIdentity
        {
            // MemoryCache.Get resets the sliding expiration, so calling this periodically keeps
            // the entity index from expiring; the boolean result is discarded.
            CacheIsLoaded<T>();
        }

        public void AddEntitiesToCache<T>(List<T> entities) where T : AADIdentity
        {
            _logger.Trace(string.Format(
                "[AddEntityToCache] Adding {0} entities of type '{1}' for tenant id: '{2}', client id: '{3}' to the memory cache.",
                entities?.Count ?? 0,
                typeof(T),
                _tenantId,
                _clientId));

            if (entities != null && entities.Count > 0)
            {
                var entityCacheKey = GetEntityCacheKey<T>();
                Stopwatch timer = Stopwatch.StartNew();

                // The index is created on the first non-empty batch with a sliding lifetime of 4 h
                // 10 min; later batches add to the same dictionary object that the cache holds.
                var entityCache = _memoryCache.Get(entityCacheKey) as ConcurrentDictionary<string, ConcurrentDictionary<string, T>>;
                if (entityCache == null)
                {
                    entityCache = new ConcurrentDictionary<string, ConcurrentDictionary<string, T>>(StringComparer.OrdinalIgnoreCase);
                    CacheItem cacheItem = new CacheItem(entityCacheKey, entityCache);
                    var cachePolicy = InitializeCacheItemPolicy();
                    cachePolicy.SlidingExpiration = new TimeSpan(4, 10, 0); // 4 hours, 10 minutes

                    _memoryCache.Set(cacheItem, cachePolicy);
                }

                foreach (var item in entities)
                    foreach (var entity in item.AdditionalAttributes)
                    {
                        // Each attribute name gets its inner dictionary even when its value list
                        // is null, so the name appears in the index with no values.
                        entityCache.TryAdd(entity.Key, new ConcurrentDictionary<string, T>(StringComparer.OrdinalIgnoreCase));
                        if (entity.Value == null)
                            continue;
                        foreach (var attr in entity.Value)
                        {
                            if (attr == null)
                            {
                                continue;
                            }
                            // Values go through ToString and Trim; null and whitespace-only values
                            // are skipped.
                            if (!string.IsNullOrWhiteSpace(attr.ToString()))
                            {
                                entityCache[entity.Key].TryAdd(attr.ToString().Trim(), item);
                                // TryAdd stores the first entity for a value, and AddOrUpdate's
                                // update function returns the existing entity. So when two
                                // entities share a value, the first one indexed stays.
                                entityCache[entity.Key].AddOrUpdate(attr.ToString().Trim(), item, (key, value) => value);
                            }
                        }
                    }
                _logger.Trace(string.Format(
                    "[AddEntitiesToCache] Entities cache has been succesfully updated. Time taken: {0}ms",
                    timer.ElapsedMilliseconds));
            }
        }

        /// <summary>
        /// Drops the whole index for T; loading flags are left as they are.
        /// </summary>
        public void RemoveEntityCache<T>() where T : AADIdentity
        {
            var entityCacheKey = GetEntityCacheKey<T>();
            _memoryCache.Remove(entityCacheKey);
        }

        public T GetEntityByAttributeFromCache<T>(string attribute, string value) where T : AADIdentity
        {
            if (!EntityCacheExists<T>())
                return default(T);

            var entityCacheKey = GetEntityCacheKey<T>();
            var entityCache = _memoryCache.Get(entityCacheKey) as ConcurrentDictionary<string, ConcurrentDictionary<string, T>> ;

            // Both levels ignore case, but the value is not trimmed here, so it must equal the
            // trimmed form stored by AddEntitiesToCache. A miss at either level gives default(T).
            if (entityCache.ContainsKey(attribute) && entityCache[attribute].ContainsKey(value) && entityCache[attribute][value] != null)
            {
                return entityCache[attribute][value];
            }

            return default(T);
        }

        public bool EntityCacheExists<T>() where T : AADIdentity
        {
            return _memoryCache.Contains(this.GetEntityCacheKey<T>());
        }

        /// <summary>
        /// typeof(T) formats as the type's full name, giving
        /// Namespace.Type_&lt;client&gt;_&lt;tenant&gt;. The key has no secret fingerprint, so
        /// instances that differ only in secret share the index and loading flags.
        /// </summary>
        private string GetEntityCacheKey<T>() where T : AADIdentity
        {
            return string.Format("{0}_{1}_{2}", typeof(T), _clientId, _tenantId);
        }
    }
}
