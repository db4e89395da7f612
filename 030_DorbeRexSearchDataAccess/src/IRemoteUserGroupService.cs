/*
 * Contract for looking up remote identities by name or id within a connection, listing a group's
 * members, replacing its user and group lists, and flushing.
 */
using System.Collections.Generic;

namespace DorbeRex.Search.DataAccess
{
    public interface IRemoteUserGroupService
    {
        RemoteIdentity GetByName(string groupName, int connectionId);

        RemoteIdentity Get(string groupId, int connectionId);

        IEnumerable<RemoteIdentity> GetGroupMembers(RemoteIdentity group, int connectionId);

        void SetGroupUsers(string groupId, List<RemoteIdentity> users, int connectionId);

        void SetGroupGroups(string groupId, List<RemoteIdentity> groups, int connectionId);

        void Flush();
    }
}
