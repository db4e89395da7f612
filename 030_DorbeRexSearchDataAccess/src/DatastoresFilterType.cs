/*
 * Include all datastores, exclude the selected ones, or include only the selected ones.
 */
namespace DorbeRex.Search.DataAccess
{
    public enum DatastoresFilterType
    {
        IncludeAll = 0,
        ExcludeSelected = 1,
        IncludeSelected = 2
    }
}
