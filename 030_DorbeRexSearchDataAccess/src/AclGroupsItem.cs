/*
 * Row model for the AclGroups table: a content id, the group text and two integer hashes that
 * DbAclGroupsService reads and writes.
 */
using DorbeRex.Search.DataAccess;

namespace DorbeRex.Search.DataAccess
{
    public class AclGroupsItem: ItemBase
    {
        public AclGroupsItem()
            : base()
        {
        }

        public int ContentId { get; set; }

        public string Groups { get; set; }

        public int GroupsHash { get; set; }

        public int MembersHash { get; set; }
    }
}
