/*
 * Holds users, groups and group memberships in concurrent dictionaries keyed by string, and
 * resolves source ids to SecurityDefinition values. Update methods take batches of mapping items,
 * and separate methods mark when a security sync starts and completes. LoadMapData fills the map
 * for a given usage, and FlushCache is offered separately.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using DorbeRex.Search.DataAccess;
using DorbeRex.Search.DataAccess.DbImpl.Mappers;
using RallaRen.Search.Security.Interfaces;

namespace DorbeRex.Search.Common.Security
{
    /// <summary>
    /// Enum values are numbered from zero in declaration order, so SUCCESS is 0 and EXPANDED is 5.
    /// </summary>
    public enum ENUM_RESOLVEACCOUNT
    {
        SUCCESS,
        NOTFOUND,
        NOTACTIVE,
        NOTVALID,
        IGNORED,
        EXPANDED
    }

    public interface ISecurityMap
    {
        ConcurrentDictionary<string, UserMappingItem> Users { get; }
        ConcurrentDictionary<string, GroupMappingItem> Groups { get; }
        /// <summary>
        /// Each key maps to a HashSet, so adding a member equal to one already present keeps a
        /// single entry.
        /// </summary>
        ConcurrentDictionary<string, HashSet<IGroupMember>> GroupGroups { get; }
        ConcurrentDictionary<string, HashSet<IGroupMember>> GroupUsers { get; }

        SecurityDefinition ResolveUser(string sourceId);
        SecurityDefinition ResolveGroup(string sourceId, bool trackLevels, int level);

        void UpdateSecurityDataChanges();

        /// <summary>
        /// initialSecuritySync defaults to false, so callers that omit it get the non-initial
        /// behaviour; the other update methods share this default.
        /// </summary>
        void UpdateUsers(IEnumerable<UserMappingItem> mappingItems, bool initialSecuritySync = false);

        void UpdateGroups(IEnumerable<GroupMappingItem> mappingItems, bool initialSecuritySync = false);

        void UpdateGroupUsers(IEnumerable<IGroupMember> mappingItems, bool initialSecuritySync = false);

        void UpdateGroupGroups(IEnumerable<IGroupMember> mappingItems, bool initialSecuritySync = false);

        GroupMappingItem CreateNewGroup();

        UserMappingItem CreateNewUser();

        void SecuritySyncStarted();

        void SecuritySyncCompleted();

        void LoadMapData(SECURITY_MAP_USAGE securityMapUsage);
        GroupMappingItem GetGroupMapping(IGroup group, int level);
        void FlushCache();
    }
}
