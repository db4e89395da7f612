/*
 * Collects the outcome of resolving an item's user principals: whether any SID went unfound, which
 * users were unresolved or ignored, and the resolved identities. Every collection starts empty and
 * the flag starts false.
 */
using System.Collections.Generic;

namespace DorbeRex.Toolkit.Common {
    public class ProcessedUserSecurity {

        public ProcessedUserSecurity() {
            HasNotFoundSids = false;
            NotResolvedUsers = new SecurityPrincipalsStatus();
            IgnoredUsers = new SecurityPrincipalsStatus();
            ItemSecurityIdentities = new List<SecurityIdentities>();
        }

        #region Public fields and properties

        public bool HasNotFoundSids { get; set; }

        public SecurityPrincipalsStatus NotResolvedUsers { get; set; }

        public SecurityPrincipalsStatus IgnoredUsers { get; set; }

        public List<SecurityIdentities> ItemSecurityIdentities { get; set; }

        #endregion
    }

}
