/*
 * A group node in a membership tree: its id, parent id and active flag, with child groups and
 * users kept in lists that start empty.
 */
using System.Collections.Generic;

namespace DorbeRex.Search.DataAccess
{
    public class MemberGroup : IMember
    {
        public MemberGroup()
        {
            Nodes = new List<MemberGroup>();
            Users = new List<MemberUser>();
        }

        public string ParentId { get; set; }
        public string Id { get; set; }
        public bool Active { get; set; }

        public List<MemberGroup> Nodes { get; set; }
        public List<MemberUser> Users { get; set; }
    }
}
