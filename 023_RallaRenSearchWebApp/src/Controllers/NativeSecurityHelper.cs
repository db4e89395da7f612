/*
 * Builds per-user security restrictions for search in one of two ways. One way gives a restriction
 * per level carrying the users' lowercased display names on connection 0. The other gathers group
 * memberships from the target directory and from the native group store. In the group path, users
 * are resolved and connections picked from the native group settings. Transitive directory groups,
 * cached in the process-wide MemoryCache, are then mapped to configured static group levels and
 * joined with native group memberships, and FormatExpandedGroups folds them into one restriction
 * per level and connection. Both public entry points record errors from building restrictions in
 * ErrorDetails and log a timing summary.
 */
using System;
using RallaRen.Search.Security.AzureActiveDirectory;
using RallaRen.Search.Security.Interfaces;
using RallaRen.Search.WebApp.Controllers.Models;
using RallaRen.Search.WebApp.LegacyApi;
using RallaRen.Search.WebApp.LegacyApi.Models;
using DorbeRex.Search.DataAccess;
using DorbeRex.Search.Logging;
using DorbeRex.Search.Services;
using DorbeRex.Toolkit.Common;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.Linq;
using System.Runtime.Caching;
using System.Web;

namespace RallaRen.Search.WebApp.Controllers
{
    public class NativeSecurityHelper
    {
        private static readonly ILogger _logger = LogManager.GetLogger(typeof(NativeSecurityHelper));
        private const string MSSEARCH_INVALID_CONFIG_MESSAGE = "Invalid configuration of target directory. Advanced Security Module is not compatible with Microsoft Search target directory.";
        /// <summary>
        /// Fallback cache lifetime in minutes, used when the AsmCacheTimeout app setting is missing
        /// or not an integer.
        /// </summary>
        private int DEFAULT_CACHE_TIMEOUT = 30; // Primarily expanded groups
        /// <summary>
        /// MemoryCache.Default is one process-wide cache, so cached directory groups outlive each
        /// helper instance and are shared by all of them.
        /// </summary>
        private static MemoryCache _cache = MemoryCache.Default;

        private readonly IDalServiceFactory _dalFactory;
        private readonly ITargetDirectoryReader _targetDirectory;
        private readonly UserGroupsSettings _nativeGroupsSettings;
        private readonly IGroupMembershipService _groupMembershipService;

        /// <summary>
        /// Settings and the group membership service are taken once here and reused by every lookup
        /// on this instance.
        /// </summary>
        public NativeSecurityHelper(IDalServiceFactory dalServiceFactory, ITargetDirectoryReader targetDirectory)
        {
            // A Microsoft Search target directory is refused outright, so no helper is ever built
            // over it.
            if (targetDirectory is MSSearchTargetDirectory) throw new Exception(MSSEARCH_INVALID_CONFIG_MESSAGE);

            _dalFactory = dalServiceFactory;
            _targetDirectory = targetDirectory;
            _nativeGroupsSettings = NativeGroupCache.GetSettings(_dalFactory);
            _groupMembershipService = _dalFactory.GetGroupMembershipService();
        }

        public NativeSecurityResponse GetUserSecurityRestictions(IEnumerable < string > users, int securityLevels = 1)
        {
            var chRequestReceived = DateTime.UtcNow;
            Stopwatch sw = new Stopwatch();
            sw.Start();
            var result = new NativeSecurityResponse();
            try
            {
                result = new NativeSecurityResponse();
                // GetSecurityRestrictionForUsers logs its own exceptions and then rethrows them,
                // so those failures set ErrorDetails here.
                result.Restrictions = GetSecurityRestrictionForUsers(users, securityLevels);
            }
            catch (Exception ex)
            {
                result = result ?? new NativeSecurityResponse();
                result.ErrorDetails = new ErrorDetails("Exception:" + ex?.ToString());
            }
            sw.Stop();
            var chRequestFinished = DateTime.UtcNow;
            // HttpContext.Current is null outside a web request, so the IIS timestamp is then
            // empty in the summary.
            var logString = string.Format("Summary: User: {0} | Took: {1} | Has Error: {2} | Returned: {3} user maps | IIS Request received UTC: {4} | CH Request received UTC: {5} | CH Request finished UTC: {6} | Error: {7}",
                string.Join(", ", users), sw.ElapsedMilliseconds, result?.ErrorDetails?.HasError, result?.Restrictions?.Count(), HttpContext.Current?.Timestamp.ToString("o"), chRequestReceived.ToString("o"), chRequestFinished.ToString("o"), string.IsNullOrEmpty((result?.ErrorDetails?.ErrorMessage)) ? "<none>" : result?.ErrorDetails?.ErrorMessage);

            // Requests with a recorded error are logged at Error, all others at Info.
            if (result == null || (result.ErrorDetails?.HasError ?? false))
                _logger.Error(logString);
            else
                _logger.Info(logString);

            return result;
        }

        public NativeSecurityResponse GetGroupsExpandedAuto(IEnumerable<string> users, IEnumerable<string> searchedIndexes)
        {
            // Materialized once so the user list can be enumerated again for lookups and for the
            // log line.
            List<string> lstUsers = users.ToList();
            var chRequestReceived = DateTime.UtcNow;
            var stopwatch = Stopwatch.StartNew();
            var result = new NativeSecurityResponse();
            try
            {
                // GetSecurityGroupsForUsers records its own failures in ErrorDetails rather than
                // throwing, so a missing user reaches the log below as an error response with null
                // Restrictions.
                result = GetSecurityGroupsForUsers(lstUsers, searchedIndexes);
            }
            catch (Exception ex)
            {
                // A result that already has restrictions keeps them, and the error is attached to
                // it.
                if (result.Restrictions==null) result = new NativeSecurityResponse();
                result.ErrorDetails = new ErrorDetails("Exception:" + ex?.ToString());
            }
            stopwatch.Stop();
            var chRequestFinished = DateTime.UtcNow;
            var logString = string.Format("Summary: User: {0}  | Took: {1} | Has Error: {2} | Returned: {3} groups | IIS Request received UTC: {4} | CH Request received UTC: {5} | CH Request finished UTC: {6} | Error: {7}",
                string.Join(", ", users), stopwatch.ElapsedMilliseconds, result?.ErrorDetails?.ErrorMessage, result?.Restrictions?.Count(), HttpContext.Current?.Timestamp.ToString("o"), chRequestReceived.ToString("o"), chRequestFinished.ToString("o"), string.IsNullOrEmpty((result?.ErrorDetails?.ErrorMessage)) ? "<none>" : result?.ErrorDetails?.ErrorMessage);
            if (result == null || (result.ErrorDetails?.HasError ?? false))
                _logger.Error(logString);
            else
                _logger.Info(logString);
            return result;
        }

        /// <summary>
        /// Folds group memberships into one Restriction per (level, connection) pair, turning the
        /// 1-based levels in GroupLevelsList into 0-based levels. Example: group 7 on connection 3
        /// with levels [1, 2] gives level 0 and level 1 restrictions holding "7". Group 9 on the
        /// same connection with level [1] is then appended to the level 0 token, which becomes
        /// ["7", "9"].
        /// </summary>
        public List<Restriction> FormatExpandedGroups(List<UserGroup> groupsList)
        {
            List<Restriction> restrictions = new List<Restriction>();
            var connectionGrp = groupsList.GroupBy(p => p.ConnectionId);
            foreach (var group in connectionGrp)
            {
                var connectionId = group.First().ConnectionId;
                foreach (var gr in group)
                {
                    foreach (var grLevel in gr.GroupLevelsList)
                    {
                        var asmGroupLevel = grLevel - 1;
                        // The lookup runs over every restriction built so far, so matching is by
                        // level and connection only, not by position in the list.
                        var level = restrictions.Where(k => k.Level == asmGroupLevel).Where(k => k.Token.ConnectionId == connectionId).FirstOrDefault();
                        if (level != null)
                        {
                            level.Token.Identities.Add(gr.GroupId.ToString());
                        }
                        else
                        {
                            var securityToken = new SecurityToken
                            {
                                ConnectionId = connectionId,
                                Identities = new List<string> { gr.GroupId.ToString() },
                            };
                            restrictions.Add(new Restriction
                            {
                                Level = asmGroupLevel,
                                Token = securityToken,
                            });
                        }
                    }
                }
            }
            return restrictions;
        }

        #region Retrieve User Groups
        /// <summary>
        /// Gives securityLevels + 1 restrictions, since the loop bound is inclusive. Example:
        /// securityLevels = 1 yields levels 0 and 1, each on connection 0 with the same lowercased
        /// display names in its own list. Failures are logged here and rethrown to the caller.
        /// </summary>
        public List<Restriction> GetSecurityRestrictionForUsers(IEnumerable < string > users, int securityLevels = 1)
        {
            var result = new List<Restriction>();
            try
            {
                List<string> lookupRetrievedIdentities = GetInternalDisplayIdentifier(users);

                for (int i = 0; i <= securityLevels; i++)
                {
                    var securityToken = new SecurityToken
                    {
                        ConnectionId = 0,
                        Identities = lookupRetrievedIdentities.Select(account => account?.ToLowerInvariant() ?? "").ToList()
                    };
                    result.Add(new Restriction
                    {
                        Level = i,
                        Token = securityToken
                    });
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Unhandled exception in GetSecurityRestrictionForUsers.", ex);
                throw;
            }

            return result;
        }

        /// <summary>
        /// Display names the target directory returns as null are dropped, so unknown users shrink
        /// the list instead of adding null entries.
        /// </summary>
        public List<string> GetInternalDisplayIdentifier(IEnumerable < string > users)
        {
            return users
                .Select(displayIdentifier => _targetDirectory.GetUserDisplayName(displayIdentifier))
                .Where(displayName => displayName != null)
                .ToList();
        }

        /// <summary>
        /// Turns any failure, including the KeyNotFoundException for unknown users, into
        /// ErrorDetails on the returned response instead of throwing.
        /// </summary>
        private NativeSecurityResponse GetSecurityGroupsForUsers(List<string> users, IEnumerable<string> searchedIndexes)
        {
            var result = new NativeSecurityResponse();
            List<UserGroup> groupsList = new List<UserGroup>();
            try
            {
                groupsList = GetGroupsForUsers(users, searchedIndexes.ToList());
                result.Restrictions = FormatExpandedGroups(groupsList);
            }
            catch (Exception ex)
            {
                _logger.Error("Unhandled exception in GetGroupsExpandedAuto.", ex);
                result.ErrorDetails =new ErrorDetails("Exception:" + ex?.ToString());
                return result;
            }
            return result;
        }

        /// <summary>
        /// Static groups are looked up by the users' internal identifiers, while native groups use
        /// the original display identifiers plus the display identifiers of the directory groups
        /// found. The optional connectionIds are passed to the settings, and the resulting
        /// connections are deduplicated.
        /// </summary>
        public List<UserGroup> GetGroupsForUsers(List<string> userDisplayIdentifiers, List<string> searchedIndexes, List<int> connectionIds = null)
        {
            List<string> userIdentifiers = userDisplayIdentifiers.Select(user => _targetDirectory.GetUserByDisplayIdentifier(user)).Where(u => u != null).Select(u=>u.InternalIdentifier).ToList();

            // Only when every supplied user fails to resolve is this an error; a partial match
            // goes on with the users that were found.
            if (!userIdentifiers.Any())
            {
                var userDisplayIdentifierString = string.Join(", ", userDisplayIdentifiers);
                throw new KeyNotFoundException("None of the users were found in target directory: " + userDisplayIdentifierString);
            }
            #region Retrieve Groups
            var filteredConnections = _nativeGroupsSettings.GetConnections(searchedIndexes, userDisplayIdentifiers, connectionIds).Distinct().ToList();

            // Static group memberships in Target
            var targetDirectoryGroups = RetrieveUserTransitiveStaticGroups(userIdentifiers, filteredConnections).ToList();

            // Static group levels
            var staticGroupLevels = RetrieveStaticGroupLevels(targetDirectoryGroups, filteredConnections).ToList();

            // Native groups
            var staticGroupDisplayIdentifiers = targetDirectoryGroups.Select(group => group.DisplayIdentifier).ToList();
            var nativeGroupsWithUsers = RetrieveUserTransitiveNativeGroups(userDisplayIdentifiers, staticGroupDisplayIdentifiers, filteredConnections);

            // Concat groups
            var result= staticGroupLevels.Concat(nativeGroupsWithUsers);

            #endregion

            // Static group levels come first, then native groups; the native projection only runs
            // here, when the list is built.
            return result.ToList();
        }

        private IEnumerable<IGroup> RetrieveUserTransitiveStaticGroups(List<string> users, IEnumerable<int> filteredConnections)
        {
            IEnumerable<IGroup> targetGroups = new List<IGroup>();

            // Looks up target directory groups or takes from temporary cache
            string cacheKey = CommonFunctions.CalculateMD5Hash(string.Join(";", users) ?? "");
            // Interned strings with the same content are one object, so concurrent requests for
            // the same user set wait here and only the first reads the directory. Other user sets
            // proceed in parallel.
            lock (string.Intern(cacheKey))
            {
                var cachedTargetGroups = GetCachedTransitiveStaticGroups(cacheKey);
                if (cachedTargetGroups != null)
                {
                    _logger.Debug(string.Format("[{0}]{1} Target Group(s) returned from Cache", "RetrieveUserTransitiveStaticGroups", cachedTargetGroups.Count()));
                    targetGroups = cachedTargetGroups;
                }
                else
                {
                    var userGroupRetriever = new DirectoryGroupRetriever(_targetDirectory);
                    targetGroups = userGroupRetriever.GetMembershipFromTargetDirectory(users);
                    _logger.Debug(string.Format("[{0}]{1} Target Group(s) returned from Target", "RetrieveUserTransitiveStaticGroups", targetGroups.Count()));
                    // Stored only after a miss while the lock is held, so a second request for the
                    // same key finds the entry instead of reading the directory again.
                    CacheTransitiveStaticGroups(cacheKey, targetGroups);
                }
            }
            return targetGroups;
        }

        private IEnumerable<UserGroup> RetrieveStaticGroupLevels(IEnumerable<IGroup> targetDirectoryGroups, IEnumerable<int> filteredConnections)
        {
            var groupIdentifiers = new HashSet<string>();
            // With no directory groups the settings are queried with an empty identifier set.
            if (targetDirectoryGroups != null && targetDirectoryGroups.Any())
            {
                groupIdentifiers.UnionWith(targetDirectoryGroups.Select(gr => gr.InternalIdentifier));
            }

            // The projection is lazy; GetGroupsForUsers materializes it right away with ToList.
            return _nativeGroupsSettings.GetAllStaticGroups(groupIdentifiers, filteredConnections)
                .Select(sg => new UserGroup
                {
                    ConnectionId = sg.ConnectionId,
                    GroupId = sg.GroupId,
                    GroupLevels = sg.GroupLevels
                });
        }

        /// <summary>
        /// Retrieves native groups from DB and applies scope checks.
        /// It also includes static group memberships.
        /// </summary>
        /// <param name="userDisplayIdentifiers">List of user names and SIDs.</param>
        /// <param name="staticGroupDisplayIdentifiers">List of group names, SIDs and principal ids.</param>
        /// <param name="filteredConnections">Connections the groups are retrieved for.</param>
        /// <returns>User groups.</returns>
        public IEnumerable<UserGroup> RetrieveUserTransitiveNativeGroups(List<string> userDisplayIdentifiers, List<string> staticGroupDisplayIdentifiers, List<int> filteredConnections)
        {
            _logger.Trace("[RetrieveUserTransitiveNativeGroups]Started.");

            // An empty connection list returns no native groups, and the membership service is not
            // called.
            if (!filteredConnections.Any())
            {
                _logger.Warn("No valid connections. Returning no groups");
                return new UserGroup[] { };
            }

            var groups = _groupMembershipService
                .GetGroupsForUsers(userDisplayIdentifiers, staticGroupDisplayIdentifiers, filteredConnections)
                .Select(ug => new UserGroup
                {
                    ConnectionId = ug.ConnectionId,
                    GroupId = ug.GroupId,
                    GroupLevels = ug.GroupLevels
                });
            return groups;
        }
        #endregion

        #region Cache

        /// <summary>
        /// Returns cached groups using the given key.
        /// </summary>
        private IEnumerable<IGroup> GetCachedTransitiveStaticGroups(string cacheId)
        {
            var cacheKey = GetCacheKey(cacheId);

            // A missing key returns null, which the caller treats as a cache miss; an entry
            // holding an empty list still counts as a hit.
            if (!_cache.Contains(cacheKey)) return null;
            return (IEnumerable<IGroup>)_cache.Get(cacheKey);
        }

        /// <summary>
        /// Caches the supplied list of groups using the given key
        /// </summary>
        private void CacheTransitiveStaticGroups(string cacheId, IEnumerable<IGroup> item)
        {
            var cacheKey = GetCacheKey(cacheId);
            var cacheItem = new CacheItem(cacheKey, item);
            // MemoryCache.Add keeps an existing entry with the same key rather than replacing it.
            _cache.Add(cacheItem, CreatePolicy());
        }

        private string GetCacheKey(string cacheId)
        {
            // The prefix keeps these entries apart from anything else stored in the shared default
            // cache.
            return $"TransitiveStaticGroups_{cacheId}";
        }

        /// <summary>
        /// A new policy is built per entry, so each entry expires a fixed number of minutes after
        /// it was cached, whether it is read or not.
        /// </summary>
        private CacheItemPolicy CreatePolicy()
        {
            var policy = new CacheItemPolicy();
            var absoluteExpiration = CacheTimeoutInMinutes();
            // Nothing could be changed in Azure Active Directory advanced security so Absolute Session is used instead of Sliding Session.
            policy.AbsoluteExpiration = DateTimeOffset.UtcNow.AddMinutes(absoluteExpiration);
            policy.Priority = CacheItemPriority.Default;
            // The callback closes over this policy so the expiry log can report the expiration
            // that was set.
            policy.RemovedCallback = arguments =>
            {
                string removalReason;
                // Expiry is logged at Debug and memory eviction at Error, explicit removal is not
                // logged, and any other reason is logged at Warn.
                switch (arguments.RemovedReason)
                {
                    case CacheEntryRemovedReason.Expired:
                        removalReason = $"Security Map timeout has expired. Expiration date set to: {policy.AbsoluteExpiration}";
                        _logger.Debug($"Item with key {arguments.CacheItem.Key} was removed from cache. Reason: {removalReason}");
                        break;
                    case CacheEntryRemovedReason.Evicted:
                        removalReason = "Security Map removed due to memory restrictions";
                        _logger.Error($"Item with key {arguments.CacheItem.Key} was removed from cache. Reason: {removalReason}");
                        break;
                    case CacheEntryRemovedReason.Removed:
                        break;
                    default:
                        removalReason = arguments.RemovedReason.ToString();
                        _logger.Warn($"Security Map with key {arguments.CacheItem.Key} was removed from cache. Reason: {removalReason}");
                        break;
                }
            };
            return policy;
        }

        /// <summary>
        /// Any integer the setting holds is used as is. Example: "45" gives 45 minutes, while "abc"
        /// or a missing setting gives DEFAULT_CACHE_TIMEOUT, 30.
        /// </summary>
        private int CacheTimeoutInMinutes()
        {
            if (ConfigurationManager.AppSettings["AsmCacheTimeout"] != null)
            {
                var isNumeric = int.TryParse(ConfigurationManager.AppSettings["AsmCacheTimeout"].ToString(), out int n);
                if (isNumeric)
                {
                    return n;
                }
                else return DEFAULT_CACHE_TIMEOUT;
            }
            else return DEFAULT_CACHE_TIMEOUT;
        }
        #endregion
    }
}
