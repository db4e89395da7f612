/*
 * A group's level on a connection, with its source id, a new-item flag and its modification time.
 */
using System;

namespace DorbeRex.Search.DataAccess
{
    public class GroupLevel
    {
        public int ConnectionId { get; set; }
        public int GroupId { get; set; }
        public string Level { get; set; }
        public string GroupSourceId { get; set; }
        public bool IsNew { get; set; }
        public DateTime ModifiedAt { get; set; }

        /// <summary>
        /// Equality uses only ConnectionId, GroupId and Level, and GetHashCode hashes the same
        /// three fields. A HashSet&lt;GroupLevel&gt; therefore treats rows with matching keys as
        /// one entry even when their other fields differ.
        /// </summary>
        public override bool Equals(object other)
        {
            GroupLevel otherItem = other as GroupLevel;
            if (otherItem == null)
            {
                return false;
            }

            return ConnectionId == otherItem.ConnectionId
                && GroupId == otherItem.GroupId
                && Level == otherItem.Level
                ;
        }
        public override int GetHashCode()
        {
            return 17 * ConnectionId.GetHashCode() + GroupId.GetHashCode() + Level.GetHashCode();
        }
    }

}
