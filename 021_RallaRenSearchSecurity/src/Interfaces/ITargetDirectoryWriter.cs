/*
 * Declares write operations on a target directory: creating and deleting groups from mapping
 * items, building dynamic group names, changing group membership and looking a group up by display
 * identifier.
 */
using RallaRen.Search.Security.Interfaces;
using System.Collections.Generic;

namespace RallaRen.Search.Security.Interfaces
{
    public interface ITargetDirectoryWriter
    {
        IGroup CreateGroup(DorbeRex.Search.DataAccess.GroupMappingItem groupMappingItem);
        void DeleteGroup(DorbeRex.Search.DataAccess.GroupMappingItem groupMappingItem);

        /// <summary>
        /// Combines the connection's id and title with the group's id and name into one group name.
        /// </summary>
        string BuildDynamicGroupName(int connectionId, string connectionTitle, string groupId, string groupName);

        /// <summary>
        /// Members are identities, so one call can add users and groups alike.
        /// </summary>
        void AddGroupMembers(IGroup group, List<IIdentity> members);
        void RemoveGroupMembers(IGroup group, List<IIdentity> members);

        /// <summary>
        /// Find a group by display identifier
        /// </summary>
        /// <param name="displayIdentifier"></param>
        /// <returns>Result or null</returns>
        IGroup GetGroupByDisplayIdentifier(string displayIdentifier);

    }
}
