/*
 * Represents a directory group as an identity whose display identifier and display name are both
 * the group name. It can also carry a mail address, an on-premises SID and a deletion time.
 */
using RallaRen.Search.Security.Interfaces;
using System;

namespace RallaRen.Search.Security.AzureActiveDirectory
{
    public class AADGroup : AADIdentity, IGroup
    {
        public AADGroup(string id, string name, bool disabled)
           : base(id, name, name, disabled) { }
        public AADGroup(string id, string name, string mail, string onPremisesSecurityIdentifier, bool disabled, DateTimeOffset? deletedDateTime)
            : base(id, name, name, mail, onPremisesSecurityIdentifier, disabled)
        {
            this.deletedDateTime = deletedDateTime;
        }

        private DateTimeOffset? deletedDateTime;
    }
}
