/*
 * Collects the sub-groups or users reachable from a security group by walking group membership.
 * Children come from the ParentGroups cache, or from the caller's dataProvider when the cache has
 * no entry; users come from ChildGroups the same way. Child groups whose cached type is Expanded
 * are recursed into, with visitedGroups stopping repeat visits. A group contributes members only
 * if it is itself Expanded. Type checks parse the cached mapping type's name into the GroupType
 * flags. Ids absent from GroupTypesCache are logged and treated as None.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DorbeRex.Search.Features.jobs
{
    public class SecurityGroupsExpander
    {
        public enum FetchType
        {
            Groups,
            Users
        }

        /// <summary>
        /// Flag values let a single check accept several types at once, as the Dynamic | Native
        /// test does.
        /// </summary>
        [Flags]
        private enum GroupType
        {
            Static = 1,
            Dynamic = 2,
            Expanded = 4,
            Remapped = 8,
            Native = 16,
            None = 32        
        }

        private static readonly DorbeRex.Search.Logging.ILogger Logger = Search.Logging.LogManager.GetLogger(typeof(SecurityGroupsExpander));
        private const string GroupNotFound = " Group with Id '{0}' was not found and will be skipped";

        /// <summary>
        /// All three dictionaries are used without null checks, so the parameterless constructor
        /// requires them to be assigned before any lookup.
        /// </summary>
        public Dictionary<string, DataAccess.GroupMappingType> GroupTypesCache;
        public Dictionary<string, string[]> ParentGroups;
        public Dictionary<string, string[]> ChildGroups;

        public SecurityGroupsExpander()
        {
        }

        public SecurityGroupsExpander(Dictionary<string, DataAccess.GroupMappingType> groupTypes, Dictionary<string, string[]> parentGroupList,
                                        Dictionary<string, string[]> childGroupList)
        {
            GroupTypesCache = groupTypes;
            ParentGroups = parentGroupList;
            ChildGroups = childGroupList;
        }

        public List<string> GetGroupSubGroups(string groupId, Func<string, string[]> dataProvider)
        {
            var subGroups = new List<string>();

            // The single-argument provider is adapted by ignoring the fetch type; in Groups mode
            // the provider is only asked for groups.
            GetGroupMembers(groupId, FetchType.Groups, subGroups, (gId, _) => dataProvider(gId));

            return subGroups;
        }

        public List<string> GetGroupUsers(string groupId, Func<string, FetchType, string[]> dataProvider)
        {
            var users = new List<string>();

            GetGroupMembers(groupId, FetchType.Users, users, dataProvider);

            return users;
        }

        /// <summary>
        /// Members are appended to one shared list across the recursion with no de-duplication. The
        /// starting group is not put in visitedGroups, so a cycle back to it expands it once more.
        /// </summary>
        private void GetGroupMembers(string groupId, FetchType fetchType, List<string> members,
                                                Func<string, FetchType, string[]> dataProvider, List<string> visitedGroups = null)
        {
            if (visitedGroups == null) visitedGroups = new List<string>();
            var nativeGroups = GetChildrenGroups(ParentGroups, groupId, dataProvider);
            var nativeExpandedGroups = nativeGroups.FindAll(identity => IsGroupOfType(GroupTypesCache, identity, GroupType.Expanded));

            if (nativeExpandedGroups.Count > 0)
                foreach (var nested in nativeExpandedGroups)
                {
                    if (visitedGroups.Contains(nested)) continue;

                    visitedGroups.Add(nested);
                    GetGroupMembers(nested, fetchType, members, dataProvider, visitedGroups);
                }

            // Only an Expanded group adds members itself; non-Expanded groups are traversed only
            // for their Expanded children.
            if (IsGroupOfType(GroupTypesCache, groupId, GroupType.Expanded))
            {
                if (fetchType == FetchType.Groups)
                {
                    var childGroups = GetChildrenGroups(ParentGroups, groupId, dataProvider);
                    var targetTypes = GroupType.Dynamic | GroupType.Native;
                    members.AddRange(childGroups.FindAll(identity => IsGroupOfType(GroupTypesCache, identity, targetTypes)));
                }
                else
                {
                    // A cached user list takes precedence over the provider; a null provider
                    // result adds nothing.
                    var users = ChildGroups.ContainsKey(groupId) ? ChildGroups[groupId] : dataProvider(groupId, FetchType.Users);

                    if (users != null)
                        members.AddRange(users);
                }
            }
        }

        /// <summary>
        /// The result tests whether the requested flag set contains the group's single type. For
        /// example, Dynamic | Native accepts Native, but a missing id parsed as None matches
        /// neither Dynamic | Native nor Expanded.
        /// </summary>
        private bool IsGroupOfType(Dictionary<string, DataAccess.GroupMappingType> groupTypesCache, string groupId, GroupType groupType)
        {
            var typeString = "";
            if (!groupTypesCache.TryGetValue(groupId, out var mappingType))
            {
                Logger.Warn(string.Format(GroupNotFound, groupId));
                Logger.Warn($"Groups with id {groupId} was not returned by connector via GetGroups method, but is reported as part of another group membership");
                typeString = GroupType.None.ToString();
            }
            else
            {
                typeString = mappingType.ToString();
            }

            var typeParsed = Enum.TryParse(typeString, true, out GroupType mappingGroupType);

            // Reached when the mapping type's name has no matching GroupType member, parsed
            // without regard to case.
            if (!typeParsed)
                throw new ArgumentException(string.Format("Cannot check group type of group {0}", groupId));

            return groupType.HasFlag(mappingGroupType);
        }

        private List<string> GetChildrenGroups(Dictionary<string, string[]> parentGroups, string groupId,
                                                        Func<string, FetchType, string[]> methodToExecute)
        {
            // The cached entry wins over the provider; a null or empty result becomes an empty
            // list.
            var childrenGroups = parentGroups.ContainsKey(groupId) ? parentGroups[groupId].ToArray() : methodToExecute(groupId, FetchType.Groups);

            if (childrenGroups == null || childrenGroups.Length == 0) return new List<string>();

            return childrenGroups.ToList();
        }
    }
}
