/*
 * Contract for keeping group membership rows in step and reading a user's groups per connection.
 * The ref flags report whether anything changed.
 */
using System.Collections;
using System.Collections.Generic;

namespace DorbeRex.Search.DataAccess
{
    public interface IUserGroupService
    {
        void UpdateUserAccount(int userId, string newUserAccount, int connectionId);

        int UpdateGroupUserMembers(int groupID, string grouplevels, Hashtable usrHT, int connectionId, ref bool changed);

        int UpdateGroupGroupMembers(int groupID, string grouplevels, Hashtable grpHT, int connectionId, ref bool changed);

        IEnumerable<UserGroupItem> GetGroupsForUser(IEnumerable<string> userAccounts, IEnumerable<int> connectionIds);

        void Flush();
    }
}
