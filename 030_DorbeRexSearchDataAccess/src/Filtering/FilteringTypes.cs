/*
 * Enumerations choosing how a filter matches and which direction results sort.
 */
namespace DorbeRex.Search.DataAccess.Filtering
{
    public enum FilterType
    {
        Equals,
        Contains,
    }

    public enum SortOrder
    {
        Ascending,
        Descending,
    }
}
