/*
 * Holds process-wide caches for the connector: Graph clients, user and group ID lists and group
 * member maps, plus tenant IDs, access tokens and blob endpoints in MemoryCache.Default. Every
 * cache is a static field, so the short-lived CacheManager instances that callers create all share
 * the same entries. Getters return null on a miss and leave loading to the caller, which then
 * calls the matching Populate method. Populate methods remove the key before adding it, because
 * MemoryCache.Add does not replace an entry that already exists.
 */
using RallaRen.Connectors.AzureBlob.Business.Graph;
using System;
using System.Collections.Concurrent;
using System.Runtime.Caching;

namespace RallaRen.Connectors.AzureBlob
{
    public class CacheManager
    {
        #region Base

        /// <summary>
        /// Six-hour sliding expiry, reset on each read; this one policy instance is shared by every
        /// Populate method below.
        /// </summary>
        private static readonly CacheItemPolicy _defaultCachePolicy = new CacheItemPolicy
        {
            SlidingExpiration = TimeSpan.FromHours(6)
        };

        public ConcurrentDictionary<string, GraphGroupMembers> GetMembersCache(int connectionId)
        {
            // Unlike the other getters, this one creates the entry on a miss: an empty map is
            // cached with a twelve-hour sliding expiry and returned, and callers fill it in place,
            // so its contents live as long as the cache entry.
            var cacheKey = $"AdMembers_{connectionId}";

            var membersDc = _membersCache.Get(cacheKey) as ConcurrentDictionary<string, GraphGroupMembers>;
            if (membersDc == null)
            {
                lock (_membersCacheSync)
                {
                    // The second lookup inside the lock keeps two threads from each creating a
                    // map, where the loser's Add would fail and its additions would go to a map
                    // the cache never returns.
                    membersDc = _membersCache.Get(cacheKey) as ConcurrentDictionary<string, GraphGroupMembers>;
                    if (membersDc == null)
                    {
                        membersDc = new ConcurrentDictionary<string, GraphGroupMembers>();
                        _membersCache.Add(cacheKey, membersDc, new CacheItemPolicy
                        {
                            SlidingExpiration = TimeSpan.FromHours(12)
                        });
                    }
                }
            }

            return membersDc;
        }

        #endregion Base

        #region GraphClient

        private static readonly MemoryCache _graphClientsCache =
            new MemoryCache("GraphClientsCache");

        public GraphClient GetClient(string tenantName, string certificateName, string appId)
        {
            // The key joins tenant, certificate and application with a pipe, so a Graph client is
            // reused only for the same three values.
            var cacheKey = $"{tenantName}|{certificateName}|{appId}";

            var client =
                _graphClientsCache.Get(cacheKey) as GraphClient;

            return client;
        }

        public void PopulateClient(string tenantName, string certificateName, string appId, GraphClient client)
        {
            string cacheKey = $"{tenantName}|{certificateName}|{appId}";

            //removings before adding, in case there is another thread performing the same job
            lock (_userGroupCacheSync)
            {
                // Remove then Add makes the latest client win when two threads populate the same
                // key.
                _graphClientsCache.Remove(cacheKey);
                _graphClientsCache.Add(cacheKey, client, _defaultCachePolicy);
            }
        }

        #endregion GraphClient

        #region GraphGroup

        private static readonly MemoryCache _userGroupCache =
            new MemoryCache("UserGroupCache");

        private static readonly object _userGroupCacheSync = new object();

        private static readonly MemoryCache _membersCache =
            new MemoryCache("MembersCache");

        private static readonly object _membersCacheSync = new object();
        public System.Collections.Generic.List<string> GetUsers(int connectionId)
        {
            // The key is the connection ID with a _Users suffix; a miss and a stored value that is
            // not a List<string> both read as null, since PopulateUsers accepts any object.
            var cacheKey = string.Format("{0}_Users", connectionId);

            var userIds =
                _userGroupCache.Get(cacheKey) as System.Collections.Generic.List<string>;

            return userIds;
        }

        public void PopulateUsers(int connectionId, object userIds)
        {
            var cacheKey = string.Format("{0}_Users", connectionId);

            lock (_userGroupCacheSync)
            {
                _userGroupCache.Remove(cacheKey);
                _userGroupCache.Add(cacheKey, userIds, _defaultCachePolicy);
            }
        }

        public System.Collections.Generic.List<string> GetGroups(int connectionId)
        {
            // Same store and lock as the user list but with a _Groups suffix, so one connection's
            // users and groups never collide.
            var cacheKey = string.Format("{0}_Groups", connectionId);

            var groupIds =
                _userGroupCache.Get(cacheKey) as System.Collections.Generic.List<string>;

            return groupIds;
        }

        public void PopulateGroups(int connectionId, object groupIds)
        {
            var cacheKey = string.Format("{0}_Groups", connectionId);

            lock (_userGroupCacheSync)
            {
                _userGroupCache.Remove(cacheKey);
                _userGroupCache.Add(cacheKey, groupIds, _defaultCachePolicy);
            }
        }

        #endregion GraphGroup

        #region GraphUser

        #region TenantId

        /// <summary>
        /// The process-wide default cache, shared by tenant IDs, access tokens and blob endpoints
        /// that differ only by key suffix; Util also caches certificates there under their subject
        /// names.
        /// </summary>
        private static readonly MemoryCache _tenantCacheMC = MemoryCache.Default;

        private static readonly object _tenantCacheSync = new object();

        public string GetTenantId(string tenantName)
        {
            // A null tenantName still produces a key, the bare _TenantId suffix.
            var cacheKey = "" + tenantName + "_TenantId";

            var objectFromCache =
                _tenantCacheMC.Get(cacheKey);
            var tenantId = objectFromCache as string;

            return tenantId;
        }

        public void PopulateTenantId(string tenantName, object tenantId)
        {
            var cacheKey = "" + tenantName + "_TenantId";

            lock (_tenantCacheSync)
            {
                _tenantCacheMC.Remove(cacheKey);
                _tenantCacheMC.Add(cacheKey, tenantId, _defaultCachePolicy);
            }
        }

        #endregion TenantId

        #region AccessToken

        private static readonly object _accessTokenCacheSync = new object();
        
        public string GetAccessToken(int connectionId)
        {
            // Tokens are keyed by connection ID alone, so every client built with the same
            // connection ID shares one token.
            var cacheKey = $"{connectionId}_AccessToken";

            var objectFromCache =
                _tenantCacheMC.Get(cacheKey);
            var accessToken = objectFromCache as string;

            return accessToken;
        }

        public void PopulateAccessToken(int connectionId, string token)
        {
            var cacheKey = $"{connectionId}_AccessToken";

            // Because expiry is sliding, a token read often can stay cached past its own validity;
            // the client replaces it through its 401 retry.
            lock (_accessTokenCacheSync)
            {
                _tenantCacheMC.Remove(cacheKey);
                _tenantCacheMC.Add(cacheKey, token, _defaultCachePolicy);
            }
        }

        #endregion AccessToken

        #region BlobServiceEndpoint

        private static readonly object _blobServiceEndpointCacheSync = new object();

        public string GetBlobServiceEndpoint(string storageAccountResourceId)
        {
            // Keyed by the storage account resource ID exactly as passed in, so differently
            // spelled IDs for one account get separate entries.
            var cacheKey = $"{storageAccountResourceId}_BlobServiceEndpoint";
            
            var blobServiceEndpoint = _tenantCacheMC.Get(cacheKey) as string;

            return blobServiceEndpoint;
        }

        public void PopulateBlobServiceEndpoint(string storageAccountResourceId, string blobServiceEndpoint)
        {
            var cacheKey = $"{storageAccountResourceId}_BlobServiceEndpoint";

            lock (_blobServiceEndpointCacheSync)
            {
                _tenantCacheMC.Remove(cacheKey);

                _tenantCacheMC.Add(cacheKey, blobServiceEndpoint, _defaultCachePolicy);
            }
        }

        #endregion BlobServiceEndpoint

        #endregion GraphUser
    }
}
