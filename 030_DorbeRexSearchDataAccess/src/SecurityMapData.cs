/*
 * Holds an in-memory security map as five string-keyed maps: users, groups, child groups per
 * group, users per group, and group levels per group. Every map built here compares keys with
 * case-insensitive ordinal rules, so "ABC" and "abc" reach the same entry. Only the dictionaries
 * are thread-safe; the HashSet values inside them are not, so concurrent changes to one set need
 * their own locking. The GroupLevels sets rely on GroupLevel equality, so a repeated key triple is
 * stored once. A dictionary assigned through a setter keeps its own comparer, not the
 * case-insensitive one.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using DorbeRex.Search.Service.Interfaces.V4;

namespace DorbeRex.Search.DataAccess
{
    public class SecurityMapData
    {
        private ConcurrentDictionary<string, UserMappingItem> _users = new ConcurrentDictionary<string, UserMappingItem>(System.StringComparer.OrdinalIgnoreCase);
        private ConcurrentDictionary<string, GroupMappingItem> _groups = new ConcurrentDictionary<string, GroupMappingItem>(System.StringComparer.OrdinalIgnoreCase);
        private ConcurrentDictionary<string, HashSet<IGroupMember>> _groupGroups = new ConcurrentDictionary<string, HashSet<IGroupMember>>(System.StringComparer.OrdinalIgnoreCase);
        private ConcurrentDictionary<string, HashSet<IGroupMember>> _groupUsers = new ConcurrentDictionary<string, HashSet<IGroupMember>>(System.StringComparer.OrdinalIgnoreCase);
        private ConcurrentDictionary<string, HashSet<GroupLevel>> _groupLevels = new ConcurrentDictionary<string, HashSet<GroupLevel>>(System.StringComparer.OrdinalIgnoreCase);

        public ConcurrentDictionary<string, UserMappingItem> Users
        {
            get { return _users; }
            set { _users = value; }
        }

        public ConcurrentDictionary<string, GroupMappingItem> Groups
        {
            get { return _groups; }
            set { _groups = value; }
        }

        public ConcurrentDictionary<string, HashSet<IGroupMember>> GroupGroups
        {
            get { return _groupGroups; }
            set { _groupGroups = value; }
        }

        public ConcurrentDictionary<string, HashSet<IGroupMember>> GroupUsers
        {
            get { return _groupUsers; }
            set { _groupUsers = value; }
        }

        public ConcurrentDictionary<string, HashSet<GroupLevel>> GroupLevels
        {
            get { return _groupLevels; }
            set { _groupLevels = value; }
        }
    }
}
