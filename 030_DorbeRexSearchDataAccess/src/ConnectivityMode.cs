/*
 * Basic and Advanced connectivity modes, with values 0 and 1.
 */
namespace DorbeRex.Search.DataAccess
{
    public enum ConnectivityMode
    {
        Basic = 0,
        Advanced = 1
    }
}
