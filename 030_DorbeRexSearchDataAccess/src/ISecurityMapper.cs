using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace DorbeRex.Search.DataAccess
{
    /// <summary>
    /// Security Mapper
    /// </summary>
    [SuppressMessage("Microsoft.Design", "CA1715:IdentifiersShouldHaveCorrectPrefix", MessageId = "T")]
    public interface ISecurityMapper
    {
        /// <summary>
        /// Cache / Database access
        /// </summary>
        IDalServiceFactory DalFactory { get; set; }

        /// <summary>
        /// Users purged for mergeUsers processing
        /// </summary>
        /// <param name="securityMapUsage">Security map usage</param>
        /// <param name="securityMapId">Security map id</param>
        /// <returns>Users purged check for mergeUsers</returns>
        ConcurrentDictionary<string, UserMappingItem> Users(DbImpl.Mappers.SECURITY_MAP_USAGE securityMapUsage, int securityMapId);

        /// <summary>
        /// Groups purged for mergeUsers processing
        /// </summary>
        /// <param name="securityMapUsage">Security map usage</param>
        /// <param name="securityMapId">Security map id</param>
        /// <returns>Groups purged check for mergeUsers</returns>
        ConcurrentDictionary<string, GroupMappingItem> Groups(DbImpl.Mappers.SECURITY_MAP_USAGE securityMapUsage, int securityMapId);

        /// <summary>
        /// Group-group relations purged for mergeUsers processing
        /// </summary>
        /// <param name="securityMapUsage">Security map usage</param>
        /// <param name="securityMapId">Security map id</param>
        /// <returns>Group-group relations purged check for mergeUsers</returns>
        ConcurrentDictionary<string, HashSet<IGroupMember>> GroupGroups(DbImpl.Mappers.SECURITY_MAP_USAGE securityMapUsage, int securityMapId);

        /// <summary>
        /// Group-user relations purged for mergeUsers processing
        /// </summary>
        /// <param name="securityMapUsage">Security map usage</param>
        /// <param name="securityMapId">Security map id</param>
        /// <returns>Group-user relations purged check for mergeUsers</returns>
        ConcurrentDictionary<string, HashSet<IGroupMember>> GroupUsers(DbImpl.Mappers.SECURITY_MAP_USAGE securityMapUsage, int securityMapId);

        /// <summary>
        /// GroupLevels purged for mergeUsers processing
        /// </summary>
        ConcurrentDictionary<string, HashSet<GroupLevel>> GroupLevels(DbImpl.Mappers.SECURITY_MAP_USAGE securityMapUsage, int securityMapId);

        /// <summary>
        /// Create new instance of group mapping item using mapper
        /// </summary>
        /// <returns>Group mapping item</returns>
        GroupMappingItem CreateNewGroup();

        /// <summary>
        /// Create new instance of user mapping item using mapper
        /// </summary>
        /// <returns>User mapping item</returns>
        UserMappingItem CreateNewUser();

        /// <summary>
        /// Purge cache and DB for given SecurityMap id
        /// </summary>
        /// <param name="securityMapId">Security map id</param>
        void PurgeMap(int securityMapId);

        /// <summary>
        /// Update user mapping item
        /// Internal.
        ///  - Purge outdated
        ///  - Add new
        /// </summary>
        /// <param name="mappingItems">The users to update</param>
        /// <param name="initialSecuritySync">If this is the initial full security sync</param>
        Dictionary<string, int> UpdateUsers(IEnumerable<UserMappingItem> mappingItems, bool initialSecuritySync = false);

        /// <summary>
        /// Update the groupLevels that group has
        /// </summary>
        /// <param name="mappingItems">The groups with levels to update</param>
        void UpdateGroupLevels(IEnumerable<GroupLevel> mappingItems);

        /// <summary>
        /// Update the users that group has
        /// </summary>
        /// <param name="mappingItems">The groups with users to update</param>
        /// <param name="initialSecuritySync">If this is the initial full security sync</param>
        void UpdateGroupUsers(IEnumerable<IGroupMember> mappingItems, bool initialSecuritySync = false);

        /// <summary>
        /// Update the groups that group has
        /// </summary>
        /// <param name="mappingItems">The groups with groups to update</param>
        /// <param name="initialSecuritySync">If this is the initial full security sync</param>
        void UpdateGroupGroups(IEnumerable<IGroupMember> mappingItems, bool initialSecuritySync = false);

        /// <summary>
        /// Update the groups
        /// </summary>
        /// <param name="mappingItems">The groups to update</param>
        /// <param name="initialSecuritySync">If this is the initial full security sync</param>
        Dictionary<string, int> UpdateGroups(IEnumerable<GroupMappingItem> mappingItems, bool initialSecuritySync = false);

        /// <summary>
        /// Load security map structures:
        ///  - Users
        ///  - Groups
        ///  - Group-user relations
        ///  - Group-group relations
        /// </summary>
        /// <param name="securityMapUsage">Security map process usage</param>
        /// <param name="securityMapId">Security map id</param>
        void LoadMapData(DbImpl.Mappers.SECURITY_MAP_USAGE securityMapUsage, int securityMapId);

        /// <summary>
        /// Loads user data to UsersPurged.
        /// In database retain mode, this method also reads data from DB and stores it to cache
        /// similar to mergeDatabaseUsers()
        /// </summary>
        /// <param name="securityMapUsage">Security map usage</param>
        /// <param name="securityMapId">Security map id</param>
        /// <param name="sourceId">Source id</param>
        void LoadUserData(DbImpl.Mappers.SECURITY_MAP_USAGE securityMapUsage, int securityMapId, string sourceId);

        /// <summary>
        /// Loads user group-user, group-group and group-level to purged hashsets.
        /// In database retain mode, this method also reads data from DB and stores it to cache
        /// similar to mergeDatabaseGroups().
        /// </summary>
        /// <param name="securityMapUsage">Security map usage</param>
        /// <param name="securityMapId">Security map id</param>
        /// <param name="sourceId">Source id</param>
        void LoadGroupData(DbImpl.Mappers.SECURITY_MAP_USAGE securityMapUsage, int securityMapId, string sourceId);

        /// <summary>
        /// Flush cache
        /// </summary>
        /// <param name="securityMapId">Security map id</param>
        void FlushCache(int securityMapId);
    }
}
