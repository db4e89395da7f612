using System.Collections;
using System.Collections.Generic;
using System.Linq;
using DorbeRex.Search.DataAccess;
using RallaRen.Search.Security.Interfaces;

namespace DorbeRex.Search.Common
{
    /// <summary>
    /// The HOST of an ACL script: the item's data as a field script sees it, plus the item's
    /// granted and denied groups and users (id to level), which the script changes and the caller
    /// reads back, and the directory users and groups it adds through AclScriptResult.
    /// </summary>
    public class ScriptACLHost : ScriptHost, ISetACL
    {
        public Hashtable preGrantGroups = new Hashtable();
        public Hashtable preDenyGroups = new Hashtable();
        public Hashtable preGrantUsers = new Hashtable();
        public Hashtable preDenyUsers = new Hashtable();
        /// <summary>
        /// The users and groups the security map knows, by id.
        /// </summary>
        public IDictionary<string, UserMappingItem> userHT = new Dictionary<string, UserMappingItem>();
        public IDictionary<string, GroupMappingItem> groupHT = new Dictionary<string, GroupMappingItem>();
        public byte[] secDesc = null;
        public AclScriptResult AclScriptResult = new AclScriptResult();

        public bool AddIdentity(string internalIdentifier, bool grant) => AddIdentity(internalIdentifier, 0, grant);

        /// <summary>
        /// A group when the security map knows a group with this id, else a user.
        /// </summary>
        public bool AddIdentity(string internalIdentifier, int level, bool grant)
            => GroupExists(internalIdentifier) ? AddGroup(internalIdentifier, level, grant) : AddUser(internalIdentifier, level, grant);

        public bool AddGroup(string internalIdentifier, bool grant) => AddGroup(internalIdentifier, 0, grant);

        public bool AddGroup(string internalIdentifier, int level, bool grant)
        {
            (grant ? preGrantGroups : preDenyGroups)[internalIdentifier] = level;
            return true;
        }

        public bool AddUser(string internalIdentifier, bool grant) => AddUser(internalIdentifier, 0, grant);

        public bool AddUser(string internalIdentifier, int level, bool grant)
        {
            (grant ? preGrantUsers : preDenyUsers)[internalIdentifier] = level;
            return true;
        }

        public bool AddTargetGroup(IGroup group, bool grant) => AddTargetGroup(group, 0, grant);

        public bool AddTargetGroup(IGroup group, int level, bool grant)
        {
            (grant ? AclScriptResult.GrantTargetGroups : AclScriptResult.DenyTargetGroups).Add((group, level));
            return true;
        }

        public bool AddTargetUser(IUser user, bool grant) => AddTargetUser(user, 0, grant);

        public bool AddTargetUser(IUser user, int level, bool grant)
        {
            (grant ? AclScriptResult.GrantTargetUsers : AclScriptResult.DenyTargetUsers).Add((user, level));
            return true;
        }

        public bool RemoveGroup(string internalIdentifier, int level, bool grant) => RemoveGroup(internalIdentifier, grant);

        public bool RemoveGroup(string internalIdentifier, bool grant)
        {
            (grant ? preGrantGroups : preDenyGroups).Remove(internalIdentifier);
            return true;
        }

        public bool RemoveUser(string internalIdentifier, int level, bool grant) => RemoveUser(internalIdentifier, grant);

        public bool RemoveUser(string internalIdentifier, bool grant)
        {
            (grant ? preGrantUsers : preDenyUsers).Remove(internalIdentifier);
            return true;
        }

        public bool GroupExists(string internalIdentifier) => groupHT.ContainsKey(internalIdentifier);

        public bool UserExists(string internalIdentifier) => userHT.ContainsKey(internalIdentifier);

        public string[] GetGrantGroupIDs() => Keys(preGrantGroups);

        public string[] GetDenyGroupIDs() => Keys(preDenyGroups);

        public string[] GetGrantUserIDs() => Keys(preGrantUsers);

        public string[] GetDenyUserIDs() => Keys(preDenyUsers);

        private static string[] Keys(Hashtable table) => table.Keys.Cast<object>().Select(k => k.ToString()).ToArray();

        public bool CheckIsPublic() => AclScriptResult.IsPublic;

        public bool SetIsPublic(bool iPublic)
        {
            AclScriptResult.IsPublic = iPublic;
            return iPublic;
        }

        public byte[] GetSecDesc() => secDesc;

        public byte[] SetSecDesc(byte[] sd)
        {
            secDesc = sd;
            return secDesc;
        }

        /// <summary>
        /// Removes every granted and denied identity, not the public flag.
        /// </summary>
        public bool ClearAll()
        {
            preGrantGroups.Clear();
            preDenyGroups.Clear();
            preGrantUsers.Clear();
            preDenyUsers.Clear();
            AclScriptResult.GrantTargetGroups.Clear();
            AclScriptResult.DenyTargetGroups.Clear();
            AclScriptResult.GrantTargetUsers.Clear();
            AclScriptResult.DenyTargetUsers.Clear();
            return true;
        }

        public int GetLevel(string grpID) => CommonMethods.GetLevel(grpID);

        public bool HasLevel(string grpID) => CommonMethods.HasLevel(grpID);

        public string SetLevel(string grpID, int lvl) => CommonMethods.GetLevelString(grpID, lvl);

        public string StripLevel(string grpID) => CommonMethods.StripLevel(grpID);
    }
}
