/*
 * Two alert severities, Info and Error, with fixed values 0 and 1.
 */
namespace DorbeRex.Search.DataAccess
{
    public enum AlertLevel
    {
        Info = 0,
        Error = 1
    }
}
