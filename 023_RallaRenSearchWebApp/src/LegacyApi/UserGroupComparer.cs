/*
 * Compares user-group entries by connection and group id, and optionally by group levels, for
 * hash-based deduplication.
 */
using System.Collections.Generic;
using RallaRen.Search.WebApp.LegacyApi.Models;

namespace RallaRen.Search.WebApp.LegacyApi
{
    class UserGroupComparer : IEqualityComparer<UserGroup>
    {
        private readonly bool _includeLevels;
        public UserGroupComparer(bool includeLevels = true) { _includeLevels = includeLevels; }
        public bool Equals(UserGroup x, UserGroup y)
        {
            return x.ConnectionId == y.ConnectionId && x.GroupId == y.GroupId && (!_includeLevels || x.GroupLevels == y.GroupLevels);
        }
        public int GetHashCode(UserGroup obj)
        {
            var hashCode = 17;
            hashCode = hashCode * 23 + obj.ConnectionId;
            hashCode = hashCode * 23 + obj.GroupId.GetHashCode();
            // Levels enter the hash only when they enter equality, so items that are equal in
            // either mode hash alike; null levels count as 0.
            if (_includeLevels)
                hashCode = hashCode * 23 + (obj.GroupLevels?.GetHashCode() ?? 0);
            return hashCode;
        }
    }
}
