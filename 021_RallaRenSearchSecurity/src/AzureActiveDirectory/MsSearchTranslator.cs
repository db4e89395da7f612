/*
 * Converts between RemoteIdentity records and the security layer's identity types, copying the
 * internal identifier, display identifier and disabled flag in each direction, while the reverse
 * path asks MsSearchUtil for the type string.
 */
using RallaRen.Search.Security.Interfaces;
using DorbeRex.Search.DataAccess;

namespace RallaRen.Search.Security.AzureActiveDirectory
{
    class MsSearchTranslator
    {
        public IGroup TranslateToIGroup(RemoteIdentity remoteIdentity)
        {
            return new AADGroup(remoteIdentity.InternalIdentifier, remoteIdentity.DisplayIdentifier, remoteIdentity.Disabled); 
        }

        public IIdentity TranslateToIIdentity(RemoteIdentity remoteIdentity)
        {
            // Only the exact, case-sensitive value "group" yields a group; a null, empty or other
            // Type, such as "Group", falls through to a user.
            if (!string.IsNullOrEmpty(remoteIdentity.Type) && remoteIdentity.Type == "group")
            {
                // Both branches pass the display identifier as the second and third constructor
                // arguments.
                return new ActiveDirectory.ADGroup(remoteIdentity.InternalIdentifier, remoteIdentity.DisplayIdentifier, remoteIdentity.DisplayIdentifier, remoteIdentity.Disabled);
            }
            else
            {
                return new ActiveDirectory.ADUser(remoteIdentity.InternalIdentifier, remoteIdentity.DisplayIdentifier, remoteIdentity.DisplayIdentifier, remoteIdentity.Disabled);
            }
        }

        public RemoteIdentity TranslateToRemoteIdentity(IIdentity iidentity)
        {
            return new RemoteIdentity
                {                    
                    DisplayIdentifier = iidentity.DisplayIdentifier,
                    InternalIdentifier = iidentity.InternalIdentifier,
                    Disabled = iidentity.Disabled,
                    Type = _msSearchUtil.GetRemoteIdentityType(iidentity)
                };
        }


        public readonly MsSearchUtil _msSearchUtil = new MsSearchUtil();
    }
}
