/*
 * Database authentication choices: Impersonate, Service, or five Active Directory variants, with
 * explicit values 0 to 6.
 */
namespace DorbeRex.Search.DataAccess
{
    public enum DatabaseAuthenticationType
    {
        Impersonate = 0,
        Service = 1,
        ActiveDirectoryIntegrated = 2,
        ActiveDirectoryServicePrincipal = 3,
        ActiveDirectoryManagedIdentity = 4,
        ActiveDirectoryMSI = 5,
        ActiveDirectoryPassword = 6
    }
}
