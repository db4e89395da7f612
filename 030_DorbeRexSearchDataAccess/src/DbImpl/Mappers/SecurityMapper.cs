/*
 * Keeps per-id security maps (users, groups, group-in-group and user-in-group memberships, and
 * group levels) in the process-wide MemoryCache, and writes, merges and deletes those mappings
 * through data services that DalFactory supplies. ReadMapData reads a whole map by paging every
 * table for the id and building SourceId-keyed dictionaries in parallel. LoadMapData and
 * CheckCachedMapExists cache that result, and a later LoadMapData merges a fresh read into the
 * cached instance, so dictionaries that callers already hold stay current. LoadUserData and
 * LoadGroupData add single entries on demand, and PurgeMap deletes a map from both the database
 * and the cache. Work on one map is serialized by locking on interned strings built from a fixed
 * prefix and the map id, with a finer lock that also includes a source id.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using DorbeRex.Search.Logging;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.Caching;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

[assembly: InternalsVisibleTo("DorbeRex.Search.Crosscutting.Tests")]
namespace DorbeRex.Search.DataAccess.DbImpl.Mappers
{
    /// <summary>
    /// Caches security maps by map id and routes reads and writes to the mapping services; every
    /// instance shares the same static cache and logger, so a map loaded through one instance is
    /// visible to all.
    /// </summary>
    public sealed class SecurityMapper : ISecurityMapper
    {
        private static ILogger _logger = LogManager.GetLogger(typeof(SecurityMapper));
        /// <summary>
        /// Prefix joined with a map id, and sometimes a source id, to form lock strings.
        /// String.Intern returns one object for equal text, so every caller working on the same id
        /// locks the same instance.
        /// </summary>
        private const string _lockIdentifier = "a8ef3042-e866-4667-8673-6e2268d5ab8e";

        /// <summary>
        /// These four fields start null and are filled on first use by the properties below.
        /// </summary>
        private IUserMappingService _userMappingService = null;
        private IGroupMappingService _groupMappingService = null;
        private IGroupMembershipService _groupMembershipService = null;
        private IGroupLevelService _groupLevelService = null;
        /// <summary>
        /// Sliding expiration in minutes for usages other than SECURITY_SYNC and TESTBENCH, used
        /// when the SecurityMapCacheTimeout setting is missing or isn't an integer.
        /// </summary>
        private int DEFAULT_CACHE_TIMEOUT = 10;

        /// <summary>
        /// MemoryCache.Default is process-wide, so entries are keyed only by map id and other code
        /// using the default cache shares the same store.
        /// </summary>
        private static MemoryCache _cache = MemoryCache.Default;

        public SecurityMapper() { }

        #region Properties

        /// <summary>
        /// Must be set before any service property is first read; otherwise the lazy getters
        /// dereference null and throw.
        /// </summary>
        public IDalServiceFactory DalFactory { get; set; }

        /// <summary>
        /// Lazily asks the factory once and keeps the result. Two threads reaching this first at
        /// the same time can each call the factory, and the field keeps whichever write lands last.
        /// </summary>
        private IUserMappingService UserMappingService
        {
            get
            {
                if (_userMappingService == null)
                    _userMappingService = DalFactory.GetUserMappingService();

                return _userMappingService;
            }
        }

        private IGroupMappingService GroupMappingService
        {
            get
            {
                if (_groupMappingService == null)
                    _groupMappingService = DalFactory.GetGroupMappingService();

                return _groupMappingService;
            }
        }

        private IGroupMembershipService GroupMembershipService
        {
            get
            {
                if (_groupMembershipService == null)
                    _groupMembershipService = DalFactory.GetGroupMembershipService();

                return _groupMembershipService;
            }
        }

        private IGroupLevelService GroupLevelService
        {
            get
            {
                if (_groupLevelService == null)
                    _groupLevelService = DalFactory.GetGroupLevelService();

                return _groupLevelService;
            }
        }

        #endregion

        #region Public

        /// <summary>
        /// Each accessor first makes sure a cache entry exists, so callers get the map read from
        /// the database (an empty one for TESTBENCH) instead of null when it hasn't been loaded.
        /// The returned dictionary is the live cached one, and changes to it change the cache.
        /// </summary>
        public ConcurrentDictionary<string, UserMappingItem> Users(SECURITY_MAP_USAGE securityMapUsage, int securityMapId)
        {
            // Checking first means GetCachedObject finds an entry here unless the cache drops it
            // between the two calls.
            CheckCachedMapExists(securityMapUsage, securityMapId);
            return GetCachedObject(securityMapUsage, securityMapId).Users;
        }

        /// <summary>
        /// Same pattern as Users: the map is made to exist, then the live cached dictionary is
        /// returned.
        /// </summary>
        public ConcurrentDictionary<string, GroupMappingItem> Groups(SECURITY_MAP_USAGE securityMapUsage, int securityMapId)
        {
            CheckCachedMapExists(securityMapUsage, securityMapId);
            return GetCachedObject(securityMapUsage, securityMapId).Groups;
        }

        /// <summary>
        /// Keyed by the parent group's SourceId; each set holds the GroupGroup members read for
        /// that parent.
        /// </summary>
        public ConcurrentDictionary<string, HashSet<IGroupMember>> GroupGroups(SECURITY_MAP_USAGE securityMapUsage, int securityMapId)
        {
            CheckCachedMapExists(securityMapUsage, securityMapId);
            return GetCachedObject(securityMapUsage, securityMapId).GroupGroups;
        }

        /// <summary>
        /// Keyed by the group's SourceId; each set holds the GroupUser members of that group.
        /// </summary>
        public ConcurrentDictionary<string, HashSet<IGroupMember>> GroupUsers(SECURITY_MAP_USAGE securityMapUsage, int securityMapId)
        {
            CheckCachedMapExists(securityMapUsage, securityMapId);
            return GetCachedObject(securityMapUsage, securityMapId).GroupUsers;
        }

        /// <summary>
        /// Keyed by group SourceId; each set holds the GroupLevel entries of that group.
        /// RefreshMapData doesn't change this dictionary.
        /// </summary>
        public ConcurrentDictionary<string, HashSet<GroupLevel>> GroupLevels(SECURITY_MAP_USAGE securityMapUsage, int securityMapId)
        {
            CheckCachedMapExists(securityMapUsage, securityMapId);
            return GetCachedObject(securityMapUsage, securityMapId).GroupLevels;
        }

        /// <summary>
        /// Returns whatever the service creates; nothing is added to the cache, so the caller must
        /// persist it through UpdateGroups.
        /// </summary>
        public GroupMappingItem CreateNewGroup()
        {
            return GroupMappingService.Create();
        }

        /// <summary>
        /// Like CreateNewGroup, the new item only enters the database through UpdateUsers and the
        /// cache through a later load.
        /// </summary>
        public UserMappingItem CreateNewUser()
        {
            return UserMappingService.Create();
        }

        #endregion

        #region Private

        /// <summary>
        /// The usage argument doesn't affect the key. Whichever usage caches a map first therefore
        /// decides its content and expiry for every usage. For example, a SECURITY_SYNC load keeps
        /// unused users that a CRAWLER caller then also sees.
        /// </summary>
        private SecurityMapData GetCachedObject(SECURITY_MAP_USAGE securityMapUsage, int securityMapId)
        {
            var cacheKey = GetCacheKey(securityMapId);
            // Returns null when no entry exists or it has expired, which is the signal LoadMapData
            // and CheckCachedMapExists test for.
            return (SecurityMapData)_cache.Get(cacheKey);
        }

        private void CacheObject(SECURITY_MAP_USAGE securityMapUsage, int securityMapId, SecurityMapData item)
        {
            var cacheKey = GetCacheKey(securityMapId);

            CacheItem cacheItem = new CacheItem(cacheKey, item);
            // MemoryCache.Add leaves an existing entry in place and returns false, so a second
            // call for the same id keeps the first object and policy.
            _cache.Add(cacheItem, CreatePolicy(securityMapUsage));
        }

        /// <summary>
        /// For example, id 7 gives "SecurityMap_7"; the same string is used by FlushCache and
        /// PurgeMap to remove the entry.
        /// </summary>
        private string GetCacheKey(int securityMapId)
        {
            return string.Format("SecurityMap_{0}", securityMapId);
        }

        /// <summary>
        /// Builds the expiry rules and a removal callback for one cache entry; the usage only
        /// chooses expiry and priority.
        /// </summary>
        private CacheItemPolicy CreatePolicy(SECURITY_MAP_USAGE securityMapUsage)
        {
            CacheItemPolicy cacheItemPolicy = new CacheItemPolicy();

            switch (securityMapUsage)
            {
                case SECURITY_MAP_USAGE.SECURITY_SYNC:

                    // No expiration is set, so a SECURITY_SYNC map stays until it is removed
                    // explicitly, and NotRemovable also keeps it from being evicted under memory
                    // pressure.
                    cacheItemPolicy.Priority = CacheItemPriority.NotRemovable;
                    break;

                case SECURITY_MAP_USAGE.TESTBENCH:
                    // Test bench maps are dropped after one minute without access.
                    cacheItemPolicy.SlidingExpiration = TimeSpan.FromMinutes(1);
                    cacheItemPolicy.Priority = CacheItemPriority.Default;
                    break;

                default:
                    // For example, a setting of 30 keeps the map 30 minutes after its last access;
                    // with no setting the default of 10 applies.
                    int cacheTimeoutInMinutes = CacheTimeoutInMinutes();

                    cacheItemPolicy.SlidingExpiration = TimeSpan.FromMinutes(cacheTimeoutInMinutes);
                    cacheItemPolicy.Priority = CacheItemPriority.Default;
                    break;
            }

            // The callback closes over this policy, so the Expired message prints this entry's
            // sliding expiration timespan.
            cacheItemPolicy.RemovedCallback = (arguments) =>
            {
                string reasonForExpiration;

                switch (arguments.RemovedReason)
                {
                    case CacheEntryRemovedReason.Expired:
                        reasonForExpiration = string.Format(
                            "Security Map timeout has expired. Expiration date set to: {0}",
                            cacheItemPolicy.SlidingExpiration);

                        _logger.Debug("Item with key " + arguments.CacheItem.Key + " was removed from cache. Reason: " + reasonForExpiration);
                        break;

                    // An eviction is logged as an error, because later readers will trigger a full
                    // ReadMapData again.
                    case CacheEntryRemovedReason.Evicted:
                        reasonForExpiration = "Security Map removed due to memory restrictions";
                        _logger.Error("Item with key " + arguments.CacheItem.Key + " was removed from cache. Reason: " + reasonForExpiration);
                        break;

                    case CacheEntryRemovedReason.Removed:
                        // Called when the cache item was purged manually, nothing to log here
                        break;

                    // Other reasons, such as a dependency change or a cache-specific eviction, are
                    // logged as warnings with the enum name.
                    default:
                        reasonForExpiration = arguments.RemovedReason.ToString();

                        _logger.Warn("Security Map with key " + arguments.CacheItem.Key + " was removed from cache. Reason: " + reasonForExpiration);
                        break;
                }
            };

            return cacheItemPolicy;
        }

        /// <summary>
        /// Reads the SecurityMapCacheTimeout app setting on every call, so a changed setting
        /// applies to entries cached afterwards.
        /// </summary>
        private int CacheTimeoutInMinutes()
        {
            int cacheTimeout = DEFAULT_CACHE_TIMEOUT;
            var configuredTimeout = System.Configuration.ConfigurationManager.AppSettings["SecurityMapCacheTimeout"];

            if (configuredTimeout != null)
            {
                int parsedResult;

                // "45" gives 45, while "abc" fails to parse and falls back to the default of 10.
                // "0" parses to zero, which as a sliding expiration means none.
                if (int.TryParse(configuredTimeout.ToString(), out parsedResult))
                    return parsedResult;

                return cacheTimeout;
            }

            return cacheTimeout;
        }

        /// <summary>
        /// Builds a complete map for one id by reading every mapping in batches of 25000. The id
        /// passed in is the map id; the services take it as a connection id.
        /// </summary>
        private SecurityMapData ReadMapData(SECURITY_MAP_USAGE securityMapUsage, int connectionId)
        {
            int batchSize = 25000;

            // Keyed by database Id, because the relation rows below refer to users and groups by
            // Id. A repeated Id makes ToDictionary throw.
            var userMappings = UserMappingService.GetByConnectionIdPaged(connectionId, batchSize)
                .ToDictionary(u => u.Id, u => u);

            var groupMappings = GroupMappingService.GetByConnectionIdPaged(connectionId, batchSize)
                .ToDictionary(g => g.Id, g => g);

            // Each relation is a pair: Item1 is the member's Id and Item2 is the parent group's
            // Id. For group levels, the pair is group Id and level string.
            var groupUserRelations = GroupMembershipService.GetGroupUsersByConnectionIdPaged(connectionId, batchSize);
            var groupGroupRelations = GroupMembershipService.GetGroupGroupsByConnectionIdPaged(connectionId, batchSize);
            var groupLevelRelations = GroupLevelService.GetGroupLevelsByConnectionIdPaged(connectionId, batchSize);

            SecurityMapData securityMapData = new SecurityMapData();

            _logger.Debug("Calculating security map data - Started");

            var sw = Stopwatch.StartNew();

            // The five actions each write a different property of the new object, so they don't
            // write the same field. An exception in any of them is rethrown as an
            // AggregateException after all have finished.
            Parallel.Invoke(new ParallelOptions() { MaxDegreeOfParallelism = 5 },
                () =>
                {
                    if (securityMapUsage == SECURITY_MAP_USAGE.SECURITY_SYNC)
                    {
                        // SECURITY_SYNC keeps every user. Lookups ignore case, but the inner
                        // ToDictionary is case-sensitive, so two SourceIds differing only in case
                        // pass it and then make the ConcurrentDictionary constructor throw.
                        securityMapData.Users =
                            new ConcurrentDictionary<string, UserMappingItem>(userMappings.Values
                                .ToDictionary(user => user.SourceId, user => user), StringComparer.OrdinalIgnoreCase);
                    }
                    else
                    {
                        // Other usages keep only users with IsUsed set. A repeated SourceId among
                        // them throws.
                        securityMapData.Users =
                            new ConcurrentDictionary<string, UserMappingItem>(userMappings.Values
                            .Where(user => user.IsUsed)
                            .ToDictionary(user => user.SourceId, user => user), StringComparer.OrdinalIgnoreCase);
                    }
                },
                () =>
                {
                    if (securityMapUsage == SECURITY_MAP_USAGE.SECURITY_SYNC)
                    {
                        // Groups follow the same rule: every group for SECURITY_SYNC, only used
                        // ones otherwise.
                        securityMapData.Groups =
                            new ConcurrentDictionary<string, GroupMappingItem>(groupMappings.Values
                                .ToDictionary(group => group.SourceId, group => group), StringComparer.OrdinalIgnoreCase);
                    }
                    else
                    {
                        securityMapData.Groups =
                            new ConcurrentDictionary<string, GroupMappingItem>(groupMappings.Values
                            .Where(group => group.IsUsed)
                            .ToDictionary(group => group.SourceId, group => group), StringComparer.OrdinalIgnoreCase);
                    }
                },
                () =>
                {
                    // Builds parent-to-children group membership, joining each Id pair to the
                    // group dictionary read above.
                    foreach (var groupGroupRelation in groupGroupRelations)
                    {
                        int groupGroupId = groupGroupRelation.Item1;
                        int parentId = groupGroupRelation.Item2;

                        // An Id missing from the group table gets a placeholder carrying only its
                        // Id, so the relation is kept with empty SourceId and AD fields.
                        if (!groupMappings.TryGetValue(groupGroupId, out GroupMappingItem groupMapping))
                            groupMapping = new GroupMappingItem() { Id = groupGroupId };

                        if (!groupMappings.TryGetValue(parentId, out GroupMappingItem groupMappingParent))
                            groupMappingParent = new GroupMappingItem() { Id = parentId };

                        // Only CRAWLER drops relations whose parent group isn't used. For example,
                        // with parent 12 unused, every child row under 12 is skipped.
                        if (securityMapUsage == SECURITY_MAP_USAGE.CRAWLER && !groupMappingParent.IsUsed)
                            continue;

                        GroupGroup groupGroup = new GroupGroup()
                        {
                            ConnectionId = connectionId,
                            ParentId = parentId,
                            Id = groupGroupId,
                            SourceId = groupMapping.SourceId,
                            AdAccount = groupMapping.AdAccount,
                            AdSid = groupMapping.ADSid,
                            GroupSourceId = groupMappingParent.SourceId,
                            GroupAdAccount = groupMappingParent.AdAccount,
                            GroupAdSid = groupMappingParent.ADSid
                        };

                        // The dictionary is filled by this one action only, so the check-then-add
                        // sequence isn't racing another writer.
                        if (!securityMapData.GroupGroups.TryGetValue(groupMappingParent.SourceId, out HashSet<IGroupMember> groupGroupHashSet))
                        {
                            securityMapData.GroupGroups.TryAdd(
                                groupMappingParent.SourceId, new HashSet<IGroupMember>());
                        }

                        // HashSet.Add ignores a member equal to one already present, using
                        // GroupGroup's own equality.
                        securityMapData.GroupGroups[groupMappingParent.SourceId].Add(groupGroup);
                    }
                },
                () =>
                {
                    // Same join as the group-in-group action, but the member Id is looked up among
                    // users; a missing user gets a placeholder holding only its Id.
                    foreach (var groupUserRelation in groupUserRelations)
                    {
                        int groupUserId = groupUserRelation.Item1;
                        int parentId = groupUserRelation.Item2;

                        if (!userMappings.TryGetValue(groupUserId, out var userMapping))
                            userMapping = new UserMappingItem() { Id = groupUserId };

                        if (!groupMappings.TryGetValue(parentId, out var groupMapping))
                            groupMapping = new GroupMappingItem() { Id = parentId };

                        // CRAWLER again skips memberships of unused groups; other usages keep all.
                        if (securityMapUsage == SECURITY_MAP_USAGE.CRAWLER && !groupMapping.IsUsed)
                            continue;

                        GroupUser groupUser = new GroupUser()
                        {
                            ConnectionId = connectionId,
                            ParentId = parentId,
                            Id = groupUserId,
                            SourceId = userMapping.SourceId,
                            AdAccount = userMapping.AdAccount,
                            AdSid = userMapping.AdSid,
                            GroupSourceId = groupMapping.SourceId,
                            GroupAdAccount = groupMapping.AdAccount,
                            GroupAdSid = groupMapping.ADSid
                        };

                        if (!securityMapData.GroupUsers.TryGetValue(groupMapping.SourceId, out HashSet<IGroupMember> groupUserHashSet))
                        {
                            securityMapData.GroupUsers.TryAdd(groupMapping.SourceId, new HashSet<IGroupMember>());
                        }

                        securityMapData.GroupUsers[groupMapping.SourceId].Add(groupUser);
                    }
                },
                () =>
                {
                    // Levels are kept only for groups found in the group table. Unlike
                    // memberships, an unknown group Id is dropped rather than given a placeholder.
                    foreach (var groupLevelRelation in groupLevelRelations)
                    {
                        int groupId = groupLevelRelation.Item1;
                        string level = groupLevelRelation.Item2;

                        if (groupMappings.TryGetValue(groupId, out var groupMapping))
                        {
                            GroupLevel groupLevel = new GroupLevel()
                            {
                                ConnectionId = connectionId,
                                GroupId = groupId,
                                Level = level,
                                GroupSourceId = groupMapping.SourceId
                            };

                            if (!securityMapData.GroupLevels.TryGetValue(groupMapping.SourceId,
                                out HashSet<GroupLevel> groupLevelHashSet))
                            {
                                securityMapData.GroupLevels.TryAdd(groupMapping.SourceId, new HashSet<GroupLevel>());
                            }

                            securityMapData.GroupLevels[groupMapping.SourceId].Add(groupLevel);
                        }
                    }
                });

            _logger.Debug($"Calculating security map data - Finished ({sw.ElapsedMilliseconds}ms)");

            return securityMapData;
        }

        #endregion

        #region ISecurityMapper Members

        /// <summary>
        /// Builds the map on first call and refreshes it on later calls. TESTBENCH never reads the
        /// database here; its empty map comes from CheckCachedMapExists.
        /// </summary>
        public void LoadMapData(SECURITY_MAP_USAGE securityMapUsage, int securityMapId)
        {
            SecurityMapData securityMapData = null;

            if (securityMapUsage == SECURITY_MAP_USAGE.TESTBENCH)
                return;

            // When a map is already cached, the refresh runs under the per-map lock, so two
            // refreshes of the same map don't run at the same time.
            securityMapData = GetCachedObject(securityMapUsage, securityMapId);

            if (securityMapData != null)
            {
                // Refresh

                lock (String.Intern(string.Format("{0}-{1}", _lockIdentifier, securityMapId)))
                {
                    // Refresh merges into the existing object instead of replacing the cache
                    // entry. This keeps the entry's original policy, and dictionaries already
                    // returned to callers see the changes.
                    RefreshMapData(securityMapData, securityMapUsage, securityMapId);
                }
                return;
            }

            // Double-checked: another thread may have loaded the map while this one waited for the
            // lock, so the cache is checked again before the expensive read.
            lock (String.Intern(string.Format("{0}-{1}", _lockIdentifier, securityMapId)))
            {
                securityMapData = GetCachedObject(securityMapUsage, securityMapId);

                if (securityMapData != null)
                    return;

                securityMapData = ReadMapData(securityMapUsage, securityMapId);

                // The map is only cached after ReadMapData completes. If it throws, nothing is
                // cached and the next call tries again.
                CacheObject(securityMapUsage, securityMapId, securityMapData);

                _logger.Debug("[LoadMapData]Completed");
            }
        }

        /// <summary>
        /// Reconciles the cached map with a fresh read. Keys gone from the database are removed and
        /// flags are copied for keys still present. Keys that appear only in the new read aren't
        /// added by these loops.
        /// </summary>
        private void RefreshMapData(SecurityMapData securityMapData, SECURITY_MAP_USAGE securityMapUsage, int securityMapId)
        {
            _logger.Info("[RefreshMapData]Started");

            SecurityMapData newSecurityMapData = ReadMapData(
                    securityMapUsage,
                    securityMapId
                );

            ConcurrentDictionary<string, UserMappingItem> users = newSecurityMapData.Users;
            ConcurrentDictionary<string, GroupMappingItem> groups = newSecurityMapData.Groups;
            ConcurrentDictionary<string, HashSet<IGroupMember>> groupGroup = newSecurityMapData.GroupGroups;
            ConcurrentDictionary<string, HashSet<IGroupMember>> groupUser = newSecurityMapData.GroupUsers;

            // Enumerating a ConcurrentDictionary while removing from it is allowed and doesn't
            // throw.
            foreach (var current in securityMapData.Users)
            {
                if (!users.ContainsKey(current.Key))
                {
                    securityMapData.Users.TryRemove(current.Key, out UserMappingItem removed);
                    continue;
                }

                // Only IsActive and IsValid are copied; other fields of the cached user object
                // stay as they were.
                securityMapData.Users[current.Key].IsActive = users[current.Key].IsActive;
                securityMapData.Users[current.Key].IsValid = users[current.Key].IsValid;
            }

            foreach (var current in securityMapData.Groups)
            {
                if (!groups.ContainsKey(current.Key))
                {
                    securityMapData.Groups.TryRemove(current.Key, out GroupMappingItem removed);
                    continue;
                }

                // For groups, IsActive and Status are copied onto the cached object.
                securityMapData.Groups[current.Key].IsActive = groups[current.Key].IsActive;
                securityMapData.Groups[current.Key].Status = groups[current.Key].Status;
            }

            // Parents whose whole child set disappeared are removed. For the rest, the set is
            // diffed member by member so the cached HashSet object is kept.
            foreach (var current in securityMapData.GroupGroups)
            {
                if (!groupGroup.ContainsKey(current.Key))
                {
                    securityMapData.GroupGroups.TryRemove(current.Key, out HashSet<IGroupMember> removed);
                    continue;
                }

                // ToList takes a snapshot so entries can be removed from the HashSet while
                // looping. HashSet isn't thread-safe; this runs under the per-map lock, but other
                // threads may still read it. Contains uses the members' own equality; with reference
                // equality, every freshly read member is "new" and the whole set gets replaced.
                foreach (var currentHash in securityMapData.GroupGroups[current.Key].ToList())
                    if (!groupGroup[current.Key].Contains(currentHash))
                        securityMapData.GroupGroups[current.Key].Remove(currentHash);

                // Adds members present in the fresh read but not yet in the cached set.
                foreach (var currentHash in groupGroup[current.Key])
                    if (!securityMapData.GroupGroups[current.Key].Contains(currentHash))
                        securityMapData.GroupGroups[current.Key].Add(currentHash);
            }

            // Same reconcile as for group-in-group: drop vanished group keys, then remove and add
            // members by set equality.
            foreach (var current in securityMapData.GroupUsers)
            {
                if (!groupUser.ContainsKey(current.Key))
                {
                    securityMapData.GroupUsers.TryRemove(current.Key, out HashSet<IGroupMember> removed);
                    continue;
                }

                foreach (var currentHash in securityMapData.GroupUsers[current.Key].ToList())
                    if (!groupUser[current.Key].Contains(currentHash))
                        securityMapData.GroupUsers[current.Key].Remove(currentHash);

                foreach (var currentHash in groupUser[current.Key])
                    if (!securityMapData.GroupUsers[current.Key].Contains(currentHash))
                        securityMapData.GroupUsers[current.Key].Add(currentHash);
            }

            _logger.Debug("[RefreshMapData]Completed");
        }

        /// <summary>
        /// Guarantees that a cache entry exists for the id, reading the map from the database if
        /// needed (TESTBENCH gets an empty SecurityMapData), so a later LoadMapData refreshes a
        /// complete map. The CacheObject call has no effect when an entry is already cached,
        /// because MemoryCache.Add doesn't overwrite.
        /// </summary>
        private void CheckCachedMapExists(SECURITY_MAP_USAGE securityMapUsage, int securityMapId)
        {
            // Both the check and the possible read happen under the per-map lock, so concurrent
            // first readers of one id cause a single ReadMapData.
            lock (String.Intern(string.Format("{0}-{1}", _lockIdentifier, securityMapId)))
            {
                var securityMapData = GetCachedObject(securityMapUsage, securityMapId);

                if (securityMapData == null)
                    securityMapData = securityMapUsage == SECURITY_MAP_USAGE.TESTBENCH ? new SecurityMapData() : ReadMapData(securityMapUsage, securityMapId);

                CacheObject(securityMapUsage, securityMapId, securityMapData);
            }
        }

        /// <summary>
        /// Loads one user by source id into the cached map. The lock includes the source id, so
        /// different users of the same map load in parallel. It is taken before the per-map lock in
        /// CheckCachedMapExists; the same order is used in LoadGroupData.
        /// </summary>
        public void LoadUserData(SECURITY_MAP_USAGE securityMapUsage, int securityMapId, string sourceId)
        {
            lock (String.Intern(string.Format("{0}-{1}-{2}", _lockIdentifier, securityMapId, sourceId)))
            {
                CheckCachedMapExists(securityMapUsage, securityMapId);
                var securityMapData = GetCachedObject(securityMapUsage, securityMapId);

                // An already cached user makes this a no-op; this doesn't refresh its data.
                if (securityMapData.Users.ContainsKey(sourceId))
                    return;

                _logger.Debug(string.Format("[{0}]Started. Security Map Id: {1} Source Id: {2}",
                    nameof(LoadUserData), securityMapId, sourceId));

                var sw = Stopwatch.StartNew();

                // The service may return several items; each one is stored under its own SourceId,
                // which may differ from the sourceId asked for.
                IEnumerable<UserMappingItem> users = UserMappingService.GetUserBySourceId(securityMapId, sourceId);

                if (users != null && users.Count() > 0)
                {
                    foreach (UserMappingItem user in users)
                    {
                        // When the key already exists, the fresh item replaces the current one.
                        // TryUpdate succeeds only if the value is still the one just read, so a
                        // concurrent replacement wins.
                        if (!securityMapData.Users.TryAdd(user.SourceId, user))
                        {
                            if (securityMapData.Users.TryGetValue(user.SourceId, out UserMappingItem currentUserMappingItem))
                                securityMapData.Users.TryUpdate(user.SourceId, user, currentUserMappingItem);
                        }
                    }
                }

                sw.Stop();

                _logger.Debug(string.Format("[{0}]Completed. Elapsed: {1}", nameof(LoadUserData), sw.Elapsed));
            }
        }

        /// <summary>
        /// Loads one group, its memberships and its levels into the cached map. Steps run in
        /// sequence, and each task is started and awaited at once, so the caller blocks and a
        /// failure surfaces as an AggregateException.
        /// </summary>
        public void LoadGroupData(SECURITY_MAP_USAGE securityMapUsage, int securityMapId, string sourceId)
        {
            lock (String.Intern(string.Format("{0}-{1}-{2}", _lockIdentifier, securityMapId, sourceId)))
            {
                CheckCachedMapExists(securityMapUsage, securityMapId);
                var securityMapData = GetCachedObject(securityMapUsage, securityMapId);

                // A cached group returns early, so its memberships and levels aren't reloaded
                // either.
                if (securityMapData.Groups.ContainsKey(sourceId))
                    return;

                _logger.Debug(string.Format("[{0}]Started. Security Map Id: {1} Source Id: {2}",
                    nameof(LoadGroupData), securityMapId, sourceId));

                var sw = Stopwatch.StartNew();

                Task<IEnumerable<GroupMappingItem>> groupTask = new Task<IEnumerable<GroupMappingItem>>(() =>
                {
                    return GroupMappingService.GetGroupBySourceId(securityMapId, sourceId);
                });

                groupTask.Start();
                Task.WaitAll(groupTask);

                if (groupTask.Result != null && groupTask.Result.Count() > 0)
                {
                    foreach (GroupMappingItem group in groupTask.Result)
                    {
                        // Same add-or-replace rule as for users, keyed by the returned group's
                        // SourceId.
                        if (!securityMapData.Groups.TryAdd(group.SourceId, group))
                        {
                            if (securityMapData.Groups.TryGetValue(group.SourceId, out GroupMappingItem currentGroupMappingItem))
                                securityMapData.Groups.TryUpdate(group.SourceId, group, currentGroupMappingItem);
                        }
                    }
                }

                Task<IEnumerable<IGroupMember>> groupGroupTask = new Task<IEnumerable<IGroupMember>>(() =>
                {
                    return GroupMembershipService.GetGroupsBySourceId(securityMapId, sourceId);
                });

                groupGroupTask.Start();
                Task.WaitAll(groupGroupTask);

                // The per-map lock is held only around the set updates, not during the database
                // call, which keeps other loads of the map waiting for a short time.
                lock (String.Intern(string.Format("{0}-{1}", _lockIdentifier, securityMapId)))
                {
                    foreach (IGroupMember groupGroup in groupGroupTask.Result)
                    {
                        if (!securityMapData.GroupGroups.ContainsKey(groupGroup.GroupSourceId))
                            securityMapData.GroupGroups.TryAdd(groupGroup.GroupSourceId, new HashSet<IGroupMember>());

                        // The per-map lock synchronizes adding to the HashSet with other sourceIds'
                        // loads and with RefreshMapData touching the same parent key.
                        securityMapData.GroupGroups[groupGroup.GroupSourceId].Add(groupGroup);
                    }
                }

                Task<IEnumerable<IGroupMember>> groupUserTask = new Task<IEnumerable<IGroupMember>>(() =>
                {
                    return GroupMembershipService.GetUsersBySourceId(securityMapId, sourceId);
                });

                groupUserTask.Start();
                Task.WaitAll(groupUserTask);

                // User memberships are merged under the same per-map lock as the group memberships
                // above.
                lock (String.Intern(string.Format("{0}-{1}", _lockIdentifier, securityMapId)))
                {
                    foreach (IGroupMember groupUser in groupUserTask.Result)
                    {
                        if (!securityMapData.GroupUsers.ContainsKey(groupUser.GroupSourceId))
                            securityMapData.GroupUsers.TryAdd(groupUser.GroupSourceId, new HashSet<IGroupMember>());

                        securityMapData.GroupUsers[groupUser.GroupSourceId].Add(groupUser);
                    }
                }

                Task<ICollection<GroupLevel>> groupLevelTask = new Task<ICollection<GroupLevel>>(() =>
                {
                    return GroupLevelService.GetGroupLevelsBySourceId(securityMapId, sourceId);
                });

                groupLevelTask.Start();
                Task.WaitAll(groupLevelTask);

                // Group levels are added without the per-map lock; only the source-id lock covers
                // this loop.
                foreach (GroupLevel groupLevel in groupLevelTask.Result)
                {
                    if (!securityMapData.GroupLevels.ContainsKey(groupLevel.GroupSourceId))
                        securityMapData.GroupLevels.TryAdd(groupLevel.GroupSourceId, new HashSet<GroupLevel>());

                    securityMapData.GroupLevels[groupLevel.GroupSourceId].Add(groupLevel);
                }

                sw.Stop();

                _logger.Debug(string.Format("[{0}]Completed. Elapsed: {1}", nameof(LoadGroupData), sw.Elapsed));
            }
        }

        /// <summary>
        /// Deletes every mapping of the map from the database and drops its cache entry. This holds
        /// the same per-map lock as the initial load, so a load and a purge of the same map don't
        /// overlap. Per-sourceId loads hold this lock only for short steps.
        /// </summary>
        public void PurgeMap(int securityMapId)
        {
            _logger.Debug(string.Format("[{0}]Security Map Id: {1} Purge Requested", nameof(PurgeMap), securityMapId));

            lock (String.Intern(string.Format("{0}-{1}", _lockIdentifier, securityMapId)))
            {
                MultiStopwatch sw1 = new MultiStopwatch();
                sw1.Reset();
                sw1.StartMeasuring(string.Format("Purge Security Map. ConnectionId:{0}", securityMapId));

                // Clearing the entry first means no reader keeps using the old map while rows are
                // deleted. The Removed reason makes the callback skip logging.
                FlushCache(securityMapId);

                // The five deletes run in parallel on the thread pool. Each returns its own
                // stopwatch, which is merged into the overall timing afterwards.
                Task<MultiStopwatch> groupGroupTask = new Task<MultiStopwatch>(() =>
                {
                    return PurgeGroupGroups(securityMapId);
                });
                groupGroupTask.Start();

                Task<MultiStopwatch> groupUserTask = new Task<MultiStopwatch>(() =>
                {
                    return PurgeGroupUsers(securityMapId);
                });
                groupUserTask.Start();

                Task<MultiStopwatch> groupTask = new Task<MultiStopwatch>(() =>
                {
                    return PurgeGroups(securityMapId);
                });
                groupTask.Start();

                Task<MultiStopwatch> userTask = new Task<MultiStopwatch>(() =>
                {
                    return PurgeUsers(securityMapId);
                });
                userTask.Start();

                Task<MultiStopwatch> groupLevelTask = new Task<MultiStopwatch>(() =>
                {
                    return PurgeGroupLevels(securityMapId);
                });
                groupLevelTask.Start();

                // WaitAll waits for every task even when one fails and then throws an
                // AggregateException. The timing merge and final removal below don't run in that
                // case.
                Task.WaitAll(userTask, groupTask, groupGroupTask, groupUserTask, groupLevelTask);

                sw1.AddAdditionalStopWatches(userTask.Result.StopWatches);
                sw1.AddAdditionalStopWatches(groupTask.Result.StopWatches);
                sw1.AddAdditionalStopWatches(groupGroupTask.Result.StopWatches);
                sw1.AddAdditionalStopWatches(groupUserTask.Result.StopWatches);
                sw1.AddAdditionalStopWatches(groupLevelTask.Result.StopWatches);

                // Removes the key a second time once the database is empty; removing a missing key
                // does nothing.
                _cache.Remove(GetCacheKey(securityMapId));

                sw1.StopMeasuring();
                _logger.Info(sw1.ToString());

                _logger.Debug(string.Format("[{0}]Security Map Id: {1} Purge Completed", nameof(PurgeMap), securityMapId));
            }
        }

        /// <summary>
        /// Drops only the cache entry and leaves the database alone; the next read or LoadMapData
        /// rebuilds the map.
        /// </summary>
        public void FlushCache(int securityMapId)
        {
            _cache.Remove(GetCacheKey(securityMapId));
        }

        /// <summary>
        /// Deletes all users of the map and returns a stopwatch holding just this step, which
        /// PurgeMap merges.
        /// </summary>
        private MultiStopwatch PurgeUsers(int securityMapId)
        {
            MultiStopwatch sw1 = new MultiStopwatch();
            sw1.Reset();

            _logger.Debug($"[{nameof(PurgeUsers)}]Started");

            sw1.StartMeasuring(nameof(PurgeUsers));
            int purgedCount = UserMappingService.DeleteByConnectionId(securityMapId);
            sw1.StopMeasuring();

            _logger.Info($"[{nameof(PurgeUsers)}]Completed. {purgedCount} User(s) Purged from database.");

            return sw1;
        }

        /// <summary>
        /// Deletes all groups of the map, timed the same way as PurgeUsers.
        /// </summary>
        private MultiStopwatch PurgeGroups(int securityMapId)
        {
            MultiStopwatch sw1 = new MultiStopwatch();
            sw1.Reset();

            _logger.Debug($"[{nameof(PurgeGroups)}]Started");

            sw1.StartMeasuring(nameof(PurgeGroups));
            int purgedCount = GroupMappingService.DeleteByConnectionId(securityMapId);
            sw1.StopMeasuring();

            _logger.Info($"[{nameof(PurgeGroups)}]Completed. {purgedCount} Group(s) Purged from database.");

            return sw1;
        }

        /// <summary>
        /// Deletes group-in-group memberships through the membership service's PurgeGroups.
        /// </summary>
        private MultiStopwatch PurgeGroupGroups(int securityMapId)
        {
            MultiStopwatch sw = new MultiStopwatch();
            sw.Reset();

            _logger.Debug($"[{nameof(PurgeGroupGroups)}]Started");

            sw.StartMeasuring(nameof(PurgeGroupGroups));
            int purgedCount = GroupMembershipService.PurgeGroups(securityMapId);
            sw.StopMeasuring();

            _logger.Info($"[{nameof(PurgeGroupGroups)}]Completed. {purgedCount} GroupGroup(s) Purged from database.");

            return sw;
        }

        /// <summary>
        /// Deletes user-in-group memberships through the membership service's PurgeUsers.
        /// </summary>
        private MultiStopwatch PurgeGroupUsers(int securityMapId)
        {
            MultiStopwatch sw = new MultiStopwatch();
            sw.Reset();

            _logger.Debug($"[{nameof(PurgeGroupUsers)}]Started");

            sw.StartMeasuring(nameof(PurgeGroupUsers));
            int purgedCount = GroupMembershipService.PurgeUsers(securityMapId);
            sw.StopMeasuring();

            _logger.Info($"[{nameof(PurgeGroupUsers)}]Completed. {purgedCount} GroupUser(s) Purged from database.");

            return sw;
        }

        /// <summary>
        /// Deletes the map's group levels; the count comes from the service and is only logged.
        /// </summary>
        private MultiStopwatch PurgeGroupLevels(int securityMapId)
        {
            MultiStopwatch sw = new MultiStopwatch();
            sw.Reset();

            _logger.Debug($"[{nameof(PurgeGroupLevels)}]Started");

            sw.StartMeasuring(nameof(PurgeGroupLevels));
            int purgedCount = GroupLevelService.PurgeGroupLevels(securityMapId);
            sw.StopMeasuring();

            _logger.Info($"[{nameof(PurgeGroupLevels)}]Completed. {purgedCount} PurgeGroupLevel(s) Purged from database.");

            return sw;
        }

        /// <summary>
        /// Writes users to the database and returns the service's result. An empty input returns an
        /// empty dictionary without calling the service, and a null input throws from Count. The
        /// cache isn't touched, so cached maps change only on a later load or refresh.
        /// </summary>
        public Dictionary<string, int> UpdateUsers(IEnumerable<UserMappingItem> mappingItems, bool initialSecuritySync = false)
        {
            Dictionary<string, int> updatedIds = new Dictionary<string, int>();

            // Count enumerates the input; a lazy sequence is enumerated again by the log line and
            // by the service.
            if (mappingItems.Count() > 0)
            {
                _logger.Debug($"[{nameof(UpdateUsers)}]{mappingItems.Count()} Users to Update");

                updatedIds = UserMappingService.MergeUsers(mappingItems, initialSecuritySync);

                _logger.Debug($"[{nameof(UpdateUsers)}]Completed");
            }

            return updatedIds;
        }

        /// <summary>
        /// Merges group levels into the database; nothing is returned and an empty input skips the
        /// service call.
        /// </summary>
        public void UpdateGroupLevels(IEnumerable<GroupLevel> mappingItems)
        {
            if (mappingItems.Count() > 0)
            {
                _logger.Debug($"[{nameof(UpdateGroupLevels)}]{mappingItems.Count()} Group Levels to Update");

                GroupLevelService.MergeGroupLevels(mappingItems);

                _logger.Debug($"[{nameof(UpdateGroupLevels)}]Completed");
            }
        }

        /// <summary>
        /// Merges user-in-group memberships into the database; initialSecuritySync is passed
        /// through unchanged.
        /// </summary>
        public void UpdateGroupUsers(IEnumerable<IGroupMember> mappingItems, bool initialSecuritySync = false)
        {
            if (mappingItems.Count() > 0)
            {
                _logger.Debug($"[{nameof(UpdateGroupUsers)}]{mappingItems.Count()} Group Users to Update");

                GroupMembershipService.MergeUsers(mappingItems, initialSecuritySync);

                _logger.Debug($"[{nameof(UpdateGroupUsers)}]Completed");
            }
        }

        /// <summary>
        /// Merges group-in-group memberships into the database, with the same empty-input rule.
        /// </summary>
        public void UpdateGroupGroups(IEnumerable<IGroupMember> mappingItems, bool initialSecuritySync = false)
        {
            if (mappingItems.Count() > 0)
            {
                _logger.Debug($"[{nameof(UpdateGroupGroups)}]{mappingItems.Count()} Group Groups to Update");

                GroupMembershipService.MergeGroups(mappingItems, initialSecuritySync);

                _logger.Debug($"[{nameof(UpdateGroupGroups)}]Completed");
            }
        }

        /// <summary>
        /// Same as UpdateUsers for groups: an empty dictionary on empty input, otherwise the
        /// service's result.
        /// </summary>
        public Dictionary<string, int> UpdateGroups(IEnumerable<GroupMappingItem> mappingItems, bool initialSecuritySync = false)
        {
            Dictionary<string, int> updatedIds = new Dictionary<string, int>();

            if (mappingItems.Count() > 0)
            {
                _logger.Debug($"[{nameof(UpdateGroups)}]{mappingItems.Count()} Groups to Update");

                updatedIds = GroupMappingService.MergeGroups(mappingItems, initialSecuritySync);

                _logger.Debug($"[{nameof(UpdateGroups)}]Completed");
            }

            return updatedIds;
        }
        #endregion
    }
}
