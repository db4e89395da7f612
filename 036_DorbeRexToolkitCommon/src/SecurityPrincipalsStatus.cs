using System;
using System.Linq;

namespace DorbeRex.Toolkit.Common
{
    /// <summary>
    /// Specialization of the <see cref="T:System.Collections.Generic.Dictionary"/> class that maps a party state (Active/Inactive/NotFound)
    /// to a status.
    /// </summary>
    /// <example>
    /// A secirityPrincipal (acl) may consists of old users that are either inactive, don't exist (id not found) or active.
    /// PartyStatus class contains this information for each security principal type (user, groups, roles, activuty roles, access 
    /// policy...)
    /// </example>
    public class SecurityPrincipalsStatus : System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<string>>
    {
        /// <summary>
        /// Adds the id under the status without duplicates. A key present with a null list gets a
        /// fresh list.
        /// </summary>
        public void AddValue(string status, string principalId)
        {
            if (this.ContainsKey(status))
            {
                if (this[status] == null)
                {
                    this[status] = new System.Collections.Generic.List<string> {principalId};
                }
                else
                {
                    if (!this[status].Contains(principalId))
                        this[status].Add(principalId);
                }

            }
            else
                this.Add(status, new System.Collections.Generic.List<string> {principalId});
        }

        /// <summary>
        /// Merges with the same de-duplication and returns this so calls can be chained.
        /// </summary>
        public SecurityPrincipalsStatus AddRange(SecurityPrincipalsStatus list)
        {
            foreach (var status in list)
            {
                foreach (var id in status.Value)
                    AddValue(status.Key, id);
            }
            return this;
        }
    }   
}
