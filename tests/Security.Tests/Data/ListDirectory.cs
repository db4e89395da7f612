// A script target directory (TargetDirectoryType ScriptDirectory) that TargetDirectoryFactory
// compiles at run time: users and groups come from its custom parameters, "group:member,member;..."
// where a member naming another group makes it a nested group.
using System.Collections.Generic;
using System.Linq;
using DorbeRex.Search.DataAccess;
using RallaRen.Search.Security;
using RallaRen.Search.Security.Interfaces;

namespace Scripts
{
	public class Identity : IUser, IGroup
	{
		public string InternalIdentifier { get; set; }
		public string DisplayIdentifier { get; set; }
		public bool Disabled { get; set; }
	}

	public class ListDirectory : ITargetDirectoryReader
	{
		private readonly Dictionary<string, string[]> _groups;

		public ListDirectory(string customParameters, string connectionString)
		{
			_groups = customParameters.Split(';').Select(g => g.Split(':')).ToDictionary(g => g[0], g => g[1].Split(','));
		}

		private IIdentity Find(string name) => name == null ? null : new Identity { InternalIdentifier = name.ToLower(), DisplayIdentifier = name };

		public string DefaultUserMappingScript => "Return TargetDirectory.GetUserByDisplayIdentifier(HOST.GetSystemName())";
		public string DefaultGroupMappingScript => "Return TargetDirectory.GetGroupByDisplayIdentifier(HOST.GetSystemName())";
		public IUser GetUserByInternalIdentifier(string internalIdentifier) => GetUserByDisplayIdentifier(internalIdentifier);
		public IUser GetUserByInternalIdentifier(UserMappingItem userMappingItem) => GetUserByDisplayIdentifier(userMappingItem.AdAccount);
		public IUser GetUserByDisplayIdentifier(string displayIdentifier) => (IUser)Find(_groups.Values.SelectMany(m => m).FirstOrDefault(m => m == displayIdentifier && !_groups.ContainsKey(m)));
		public IUser GetUserByAttribute(string attributeName, string attributeValue) => null;
		public IGroup GetGroupByInternalIdentifier(string internalIdentifier) => GetGroupByDisplayIdentifier(internalIdentifier);
		public IGroup GetGroupByInternalIdentifier(GroupMappingItem groupMappingItem) => GetGroupByDisplayIdentifier(groupMappingItem.AdAccount);
		public IGroup GetGroupByDisplayIdentifier(string displayIdentifier) => (IGroup)Find(_groups.Keys.FirstOrDefault(g => g == displayIdentifier));
		public IEnumerable<IGroup> GetGroupMemberships(IIdentity identity) => GetUserGroupMemberships(identity.DisplayIdentifier);
		public IEnumerable<IGroup> GetUserGroupMemberships(string identifier) => _groups.Where(g => g.Value.Contains(identifier)).Select(g => (IGroup)Find(g.Key)).ToList();
		public IEnumerable<IIdentity> GetGroupMembers(IGroup group) => _groups[group.DisplayIdentifier].Select(Find).ToList();
		public IGroup EveryoneGroup => null;
		public IGroup AuthenticatedUsersGroup => null;
		public string GetUserDisplayName(string displayIdentifier) => displayIdentifier;
		public TargetDirectoryValidationStatusInfo ValidateConfiguration() => new TargetDirectoryValidationStatusInfo();
		public void GetUsersAndUpdateCache() { }
		public void GetGroupsAndUpdateCache() { }
		public void CacheKeepAlive() { }
		public bool GroupCacheLoaded() => true;
		public bool UserCacheLoaded() => true;
		public bool SupportsTransitiveUserGroupMemberships => false;
		public bool SupportsNestedGroups() => true;
	}
}
