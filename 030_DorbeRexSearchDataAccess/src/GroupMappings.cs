/*
 * Defines two membership records, a group under a parent group and a user under a parent group,
 * both implementing IGroupMember. For both, identity is the triple ConnectionId, ParentId and Id.
 * Equals and GetHashCode ignore names, SIDs, flags and dates, so hash-based collections treat two
 * records with the same triple as one even when their other values differ. A GroupGroup never
 * equals a GroupUser, because each Equals casts to its own type.
 */
using DorbeRex.Search.Service.Interfaces;
using DorbeRex.Search.Service.Interfaces.Security;
using System;
using System.Collections.Concurrent;

namespace DorbeRex.Search.DataAccess
{
    public class GroupGroup : IGroupMember
    {
        public int ConnectionId { get; set; }
        public int ParentId { get; set; }
        public string GroupSourceId { get; set; }
        public string GroupAdSid { get; set; }
        public string GroupAdAccount { get; set; }
        public int Id { get; set; }
        public string SourceId { get; set; }
        public string AdSid { get; set; }
        public string AdAccount { get; set; }
        public DateTime ModifiedAt { get; set; }
        public bool IsAdded { get; set; }
        public bool IsDeleted { get; set; }

        public override bool Equals(object other)
        {
            var o = other as GroupGroup;
            if (o == null) return false;

            return ConnectionId == o.ConnectionId && ParentId == o.ParentId && Id == o.Id;
        }

        public override int GetHashCode()
        {
            // Int32.GetHashCode returns the value itself, so ConnectionId 1, ParentId 2 and Id 3
            // give 17 + 2 + 3 = 22. Swapping ParentId and Id gives the same 22, and Equals then
            // tells the two apart. Large values wrap under unchecked arithmetic.
            return (17 * ConnectionId.GetHashCode()) + ParentId.GetHashCode() + Id.GetHashCode();
        }
    }

    public class GroupUser : IGroupMember
    {
        public int ConnectionId { get; set; }
        public int ParentId { get; set; }
        public string GroupSourceId { get; set; }
        public string GroupAdSid { get; set; }
        public string GroupAdAccount { get; set; }
        public int Id { get; set; }
        public string SourceId { get; set; }
        public string AdAccount { get; set; }
        public string AdSid { get; set; }
        public bool IsAdded { get; set; }
        public bool IsDeleted { get; set; }
        public DateTime ModifiedAt { get; set; }

        public override bool Equals(object other)
        {
            var o = other as GroupUser;
            if (o == null) return false;

            return ConnectionId == o.ConnectionId && ParentId == o.ParentId && Id == o.Id;
        }

        public override int GetHashCode()
        {
            // Uses the same formula and the same collision behavior as GroupGroup.
            return (17 * ConnectionId.GetHashCode()) + ParentId.GetHashCode() + Id.GetHashCode();
        }
    }
}
