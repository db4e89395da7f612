/*
 * Membership store with two parallel families, users in groups and groups in groups, both using
 * IGroupMember rows. Each family has getters by connection, group id, source id or AD account; a
 * merge with an initialSecuritySync flag defaulting to false; a purge per connection returning an
 * int; and a paged getter returning (GroupId, UserId) pairs. Two further queries, limited to given
 * connections, resolve groups for given users and static groups, and parent groups for given group
 * ids.
 */
using System.Collections.Generic;

namespace DorbeRex.Search.DataAccess
{
    public interface IGroupMembershipService
    {
        /// <summary>
        /// User family: these getters narrow by connection, then by group id, source id or AD
        /// account.
        /// </summary>
        ICollection<IGroupMember> GetUsersByConnectionId(int connectionId);

        ICollection<IGroupMember> GetUsersByGroupId(int connectionId, int groupId);

        ICollection<IGroupMember> GetUsersBySourceId(int connectionId, string groupSourceId);

        ICollection<IGroupMember> GetUsersByAdAccount(int connectionId, string groupAdAccount);

        void MergeUsers(IEnumerable<IGroupMember> groupUsers, bool initialSecuritySync = false);

        int PurgeUsers(int connectionId);

        /// <summary>
        /// Takes user display identifiers plus a list of static group identifiers and returns
        /// UserGroupItem results.
        /// </summary>
        IEnumerable<UserGroupItem> GetGroupsForUsers(IEnumerable<string> userDisplayIdentifiers, List<string> staticGroupDisplayIdentifiers, IEnumerable<int> connectionIds);

        IEnumerable<UserGroupItem> GetParentGroupsForSpecificGroups(IEnumerable<int> groupIds, IEnumerable<int> connectionIds);

        /// <summary>
        /// Group family: mirrors the user getters above, returning nested group rows in the same
        /// IGroupMember shape.
        /// </summary>
        ICollection<IGroupMember> GetGroupsByConnectionId(int connectionId);

        ICollection<IGroupMember> GetGroupsByGroupId(int connectionId, int groupId);

        ICollection<IGroupMember> GetGroupsBySourceId(int connectionId, string groupSourceId);

        ICollection<IGroupMember> GetGroupsByAdAccount(int connectionId, string groupAdAccount);

        /// <summary>
        /// Merges group-to-group rows; the flag matches the one on MergeUsers.
        /// </summary>
        void MergeGroups(IEnumerable<IGroupMember> groupGroups, bool initialSecuritySync = false);

        int PurgeGroups(int connectionId);

        /// <summary>
        /// Gets a batch of GroupUserMembership items by ConnectionId
        /// </summary>
        /// <param name="connectionId"></param>
        /// <param name="pageSize">Size of the page</param>
        /// <returns></returns>
        List<(int GroupId, int UserId)> GetGroupUsersByConnectionIdPaged(int connectionId, int pageSize);

        /// <summary>
        /// Gets a batch of GroupUserGroupMembership items by ConnectionId
        /// </summary>
        /// <param name="connectionId"></param>
        /// <param name="pageSize">Size of the page</param>
        /// <returns></returns>
        List<(int GroupId, int UserId)> GetGroupGroupsByConnectionIdPaged(int connectionId, int pageSize);
    }
}
