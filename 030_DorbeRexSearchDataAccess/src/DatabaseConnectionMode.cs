/*
 * Basic or Advanced database connection setup, with values 0 and 1.
 */
namespace DorbeRex.Search.DataAccess
{
    public enum DatabaseConnectionMode
    {
        Basic = 0,
        Advanced = 1
    }
}
