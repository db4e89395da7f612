/*
 * Implements IMember as a plain holder of an id, its parent id and an active flag.
 */
namespace DorbeRex.Search.DataAccess
{
    public class MemberUser : IMember
    {
        public string ParentId { get; set; }
        public string Id { get; set; }
        public bool Active { get; set; }
    }
}
