using System.Linq;
using DorbeRex.Search.DataAccess;
using DorbeRex.Search.Service.Interfaces;
using RallaRen.Search.WebApp.Models;
using DiscoveryInfo = DorbeRex.Search.Service.Interfaces.V4.DiscoveryInfo;

namespace RallaRen.Search.WebApp.Controllers
{
    /// <summary>
    /// Picks a connector's default user and group load scripts for the configured target
    /// directory: a script for that directory type, else one for all directories.
    /// </summary>
    public class SecurityScriptsUtilities
    {
        public DefaultSecurityScriptsModel ProcessConnectorSecurityScripts(IDalServiceFactory dalServiceFactory, DiscoveryInfo discoveryInfo)
        {
            var directoryType = dalServiceFactory.GetConfigurationService().Get().TargetDirectory.Type;
            var wanted = directoryType == "AzureActiveDirectory" ? SecurityScriptMapping.TargetDirectoryType.AAD
                : directoryType == "MicrosoftSearchDirectory" ? SecurityScriptMapping.TargetDirectoryType.MSS
                : SecurityScriptMapping.TargetDirectoryType.AD;
            var scripts = discoveryInfo.DefaultSecurityScripts?.Where(x => x != null).ToList();

            string Script(SecurityScriptMapping.PrincipalType entity) =>
                (scripts?.FirstOrDefault(x => x.Entity == entity && x.TargetDirectory == wanted)
                 ?? scripts?.FirstOrDefault(x => x.Entity == entity && x.TargetDirectory == SecurityScriptMapping.TargetDirectoryType.All))?.Script;

            return new DefaultSecurityScriptsModel
            {
                UserLoadScript = Script(SecurityScriptMapping.PrincipalType.User),
                GroupLoadScript = Script(SecurityScriptMapping.PrincipalType.Group)
            };
        }
    }
}
