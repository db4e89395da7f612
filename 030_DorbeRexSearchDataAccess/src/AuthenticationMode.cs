/*
 * Four authentication modes with explicit numeric values 0 through 3.
 */
namespace DorbeRex.Search.DataAccess
{
    public enum AuthenticationMode
    {
        ServiceAccount = 0,
        Impersonate = 1,
        None = 2,
        AlternateCredentials = 3
    }
}
