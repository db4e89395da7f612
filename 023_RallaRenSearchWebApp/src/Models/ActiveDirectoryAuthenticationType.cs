/*
 * Two options choosing which kind of account authenticates against the directory.
 */
namespace RallaRen.Search.WebApp.Models
{
    public enum ActiveDirectoryAuthenticationType
    {
        ServiceAccount,
        UserAccount
    }
}
