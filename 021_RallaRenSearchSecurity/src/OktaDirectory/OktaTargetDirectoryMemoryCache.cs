using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Caching;
using RallaRen.Search.Security.Interfaces;
using DorbeRex.Search.Logging;

namespace RallaRen.Search.Security.OktaDirectory;

/// <summary>
/// Backed by a static MemoryCache and loading table, so every instance shares the same cached users
/// and groups within the process.
/// </summary>
public class OktaTargetDirectoryMemoryCache
{
    private const string UserCacheKey = "OktaUserCacheKey";
    private const string GroupCacheKey = "OktaGroupCacheKey";
    private static readonly MemoryCache MemoryCache = new MemoryCache("OktaTargetDirectoryMemoryCache");
    private static readonly Hashtable Loading = Hashtable.Synchronized(new Hashtable());
    private static readonly ILogger Logger = LogManager.GetLogger(typeof(OktaTargetDirectoryMemoryCache));


    /// <summary>
    /// Initializes the cache policy for Okta users and groups
    /// </summary>
    /// <returns>Cache policy</returns>
    private CacheItemPolicy InitializeCacheItemPolicy()
    {
        // Sliding expiry of ten minutes: each Get of the key within that time pushes removal back
        // by another ten minutes.
        CacheItemPolicy cacheItemPolicy = new CacheItemPolicy
        {
            Priority = CacheItemPriority.Default,
            SlidingExpiration = TimeSpan.FromMinutes(10d),
            RemovedCallback = delegate (CacheEntryRemovedArguments arguments)
            {
                switch (arguments.RemovedReason)
                {
                    case CacheEntryRemovedReason.Expired:
                        Logger.Debug("[Cache Expired] " + arguments.CacheItem.Key);
                        break;
                    case CacheEntryRemovedReason.Evicted:
                        Logger.Warn("[Cache Evicted] " + arguments.CacheItem.Key);
                        break;
                    case CacheEntryRemovedReason.Removed:
                        Logger.Debug("[Cache Removed] " + arguments.CacheItem.Key);
                        break;
                    default:
                        Logger.Debug(arguments.RemovedReason.ToString());
                        break;
                }
            }
        };
        return cacheItemPolicy;
    }

    /// <summary>
    /// Begins caching users and sets the cache flag to loading. 
    /// </summary>
    public void CacheBeginLoadingUsers()
    {
        // Hashtable.Add throws ArgumentException when the flag is already set, so only one load of
        // each kind can be marked at a time.
        Loading.Add(nameof(OktaUser), nameof(OktaUser));
    }

    /// <summary>
    /// Completes caching users and removes the cache flag from loading. 
    /// </summary>
    public void CacheEndLoadingUsers()
    {
        Loading.Remove(nameof(OktaUser));
    }

    /// <summary>
    /// Determines if users have been cached
    /// </summary>
    /// <returns></returns>
    public bool UsersCacheIsLoaded()
    {
        var cachedUsers = MemoryCache.Get(UserCacheKey);
        // A cache that exists but is still being loaded counts as not loaded.
        return cachedUsers != null && !Loading.ContainsKey(nameof(OktaUser));
    }

    /// <summary>
    /// Adds a list of okta users to the cache.
    /// </summary>
    /// <param name="users"></param>
    /// <param name="attributeSelector"></param>
    public void AddUsersToCache(List<OktaUser> users, Func<OktaUser, Dictionary<string, string>> attributeSelector)
    {
        // An empty list creates no cache entry, so UsersCacheIsLoaded stays false and the next
        // load fetches everything again.
        if (users == null || users.Count == 0) return;

        Logger.Trace($"[AddUsersToCache] Adding {users.Count} OktaUser entities");

        var userCache = MemoryCache.Get(UserCacheKey) as ConcurrentDictionary<string, ConcurrentDictionary<string, OktaUser>>;
        if (userCache == null)
        {
            userCache = new ConcurrentDictionary<string, ConcurrentDictionary<string, OktaUser>>(StringComparer.OrdinalIgnoreCase);
            // The dictionary is stored by reference and filled after Set, so readers can briefly
            // see a partly filled index; lookups therefore only trust it once loading has ended.
            MemoryCache.Set(UserCacheKey, userCache, InitializeCacheItemPolicy());
        }

        foreach (var user in users)
        {
            var attributes = attributeSelector(user);
            foreach (var attr in attributes)
            {
                // Outer and inner keys compare ignoring case, so "profile.Login" and
                // "profile.login" share one index, and "A@x" matches "a@x".
                userCache.TryAdd(attr.Key, new ConcurrentDictionary<string, OktaUser>((IEqualityComparer<string>)StringComparer.OrdinalIgnoreCase));
                // A null attribute value makes ConcurrentDictionary throw ArgumentNullException.
                userCache[attr.Key].AddOrUpdate(attr.Value, user, (k, old) => user);
            }
        }
    }

    /// <summary>
    /// Gets an okta user from cache.
    /// </summary>
    /// <param name="attribute"></param>
    /// <param name="value"></param>
    /// <returns></returns>
    public OktaUser GetUserByAttributeFromCache(string attribute, string value)
    {
        var userCache = MemoryCache.Get(UserCacheKey) as ConcurrentDictionary<string, ConcurrentDictionary<string, OktaUser>>;
        // A null value makes ContainsKey throw ArgumentNullException.
        if (userCache != null && userCache.ContainsKey(attribute) && userCache[attribute].ContainsKey(value))
        {
            return userCache[attribute][value];
        }
        return null;
    }

    /// <summary>
    /// Determines if cache exists
    /// </summary>
    /// <returns></returns>
    public bool UsersCacheExists()
    {
        return MemoryCache.Contains(UserCacheKey);
    }

    /// <summary>
    /// Removes users from cache
    /// </summary>
    public void RemoveUsersCache()
    {
        MemoryCache.Remove(UserCacheKey);
    }

    /// <summary>
    /// Cache keep alive method for keeping users cache active so as not to remove it due to lack of activity.
    /// </summary>
    public void UsersCacheKeepAlive()
    {
        // The Get inside the loaded check renews the sliding expiry.
        UsersCacheIsLoaded();
    }




    /// <summary>
    /// Begins caching groups and sets the cache flag to loading. 
    /// </summary>
    public void CacheBeginLoadingGroups()
    {
        Loading.Add(nameof(OktaGroup), nameof(OktaGroup));
    }

    /// <summary>
    /// Completes caching groups and removes the cache flag from loading. 
    /// </summary>
    public void CacheEndLoadingGroups()
    {
        Loading.Remove(nameof(OktaGroup));
    }

    /// <summary>
    /// Determines if groups have been cached
    /// </summary>
    /// <returns></returns>
    public bool GroupsCacheIsLoaded()
    {
        var cachedGroups = MemoryCache.Get(GroupCacheKey);
        return cachedGroups != null && !Loading.ContainsKey(nameof(OktaGroup));
    }

    /// <summary>
    /// Adds a range of groups to cache.
    /// </summary>
    /// <param name="groups"></param>
    /// <param name="attributeSelector"></param>
    public void AddGroupsToCache(List<OktaGroup> groups, Func<OktaGroup, Dictionary<string, string>> attributeSelector)
    {
        if (groups == null || groups.Count == 0) return;

        Logger.Trace($"[AddGroupsToCache] Adding {groups.Count} OktaGroup entities");

        var groupCache = MemoryCache.Get(GroupCacheKey) as ConcurrentDictionary<string, ConcurrentDictionary<string, OktaGroup>>;
        if (groupCache == null)
        {
            groupCache = new ConcurrentDictionary<string, ConcurrentDictionary<string, OktaGroup>>(StringComparer.OrdinalIgnoreCase);
            MemoryCache.Set(GroupCacheKey, groupCache, InitializeCacheItemPolicy());
        }

        foreach (var group in groups)
        {
            var attributes = attributeSelector(group);
            foreach (var attr in attributes)
            {
                groupCache.TryAdd(attr.Key, new ConcurrentDictionary<string, OktaGroup>((IEqualityComparer<string>)StringComparer.OrdinalIgnoreCase));
                groupCache[attr.Key].AddOrUpdate(attr.Value, group, (k, old) => group);
            }
        }
    }

    /// <summary>
    /// Gets an okta group from cache.
    /// </summary>
    /// <param name="attribute"></param>
    /// <param name="value"></param>
    /// <returns></returns>
    public OktaGroup GetGroupByAttributeFromCache(string attribute, string value)
    {
        var groupCache = MemoryCache.Get(GroupCacheKey) as ConcurrentDictionary<string, ConcurrentDictionary<string, OktaGroup>>;
        if (groupCache != null && groupCache.ContainsKey(attribute) && groupCache[attribute].ContainsKey(value))
        {
            return groupCache[attribute][value];
        }
        return null;
    }

    /// <summary>
    /// Determines if cache exists
    /// </summary>
    /// <returns></returns>
    public bool GroupsCacheExists()
    {
        return MemoryCache.Contains(GroupCacheKey);
    }

    /// <summary>
    /// Removes groups from cache
    /// </summary>
    public void RemoveGroupsCache()
    {
        MemoryCache.Remove(GroupCacheKey);
    }

    /// <summary>
    /// Cache keep alive method for keeping groups cache active so as not to remove it due to lack of activity.
    /// </summary>
    public void GroupsCacheKeepAlive()
    {
        GroupsCacheIsLoaded();
    }
}
