/*
 * Shape of one membership row: member ids and AD details, the parent group's ids and AD details,
 * its connection, added and deleted flags and a modification time. Equals and GetHashCode restate
 * members of object, so every class already satisfies them.
 */
using System;

namespace DorbeRex.Search.DataAccess
{
    public interface IGroupMember
    {
        int ConnectionId { get; set; }

        int ParentId { get; set;  }

        string GroupSourceId { get; set; }

        string GroupAdSid { get; set; }

        string GroupAdAccount { get; set; }

        int Id { get; set; }

        string SourceId { get; set; }

        string AdAccount { get; set; }

        string AdSid { get; set; }

        bool IsAdded { get; set; }

        bool IsDeleted { get; set; }

        DateTime ModifiedAt { get; set; }

        bool Equals(object other);

        int GetHashCode();
    }
}
