/*
 * Minimal member shape: string Id, string ParentId and an Active flag.
 */
namespace DorbeRex.Search.DataAccess
{
    public interface IMember
    {
        string ParentId { get; set; }

        string Id { get; set; }

        bool Active { get; set; }
    }
}
