
/*
 * Two authentication choices; Impersonate is zero, so it is the default value.
 */
namespace DorbeRex.Search.Service.Interfaces.Security
{
    public enum AuthenticationMode
    {
        Impersonate,
        ServiceAccount
    }
}
