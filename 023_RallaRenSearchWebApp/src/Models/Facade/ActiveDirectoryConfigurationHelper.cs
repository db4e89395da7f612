using System.DirectoryServices.ActiveDirectory;
using System.Security.Principal;

namespace RallaRen.Search.WebApp.Models.Facade
{
    /// <summary>
    /// The Active Directory settings of the machine's own domain: a domain controller, the forest's
    /// root domain and the account the site runs as (the content owner).
    /// </summary>
    public static class ActiveDirectoryConfigurationHelper
    {
        public class ActiveDirectorySettings
        {
            public string Server { get; set; }
            public string RootDomain { get; set; }
            public string ContentOwner { get; set; }
        }

        public static ActiveDirectorySettings GetDefaultActiceDirectorySettings()
        {
            var domain = Domain.GetComputerDomain();
            return new ActiveDirectorySettings
            {
                Server = domain.FindDomainController().Name,
                RootDomain = domain.Forest.RootDomain.Name,
                ContentOwner = WindowsIdentity.GetCurrent().Name
            };
        }
    }
}
