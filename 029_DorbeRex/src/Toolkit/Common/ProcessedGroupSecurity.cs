/*
 * Collects the outcome of resolving an item's group principals: whether any SID went unfound,
 * which groups were unresolved or ignored, and the resolved identities. Every collection starts
 * empty and the flag starts false.
 */
using System.Collections.Generic;

namespace DorbeRex.Toolkit.Common {
    public class ProcessedGroupSecurity {

        public ProcessedGroupSecurity() {
            HasNotFoundSids = false;
            NotResolvedGroups = new SecurityPrincipalsStatus();
            IgnoredGroups = new SecurityPrincipalsStatus();
            ItemSecurityIdentities = new List<SecurityIdentities>();
        }

        #region Публичные поля и свойства

        public bool HasNotFoundSids { get; set; }

        public SecurityPrincipalsStatus NotResolvedGroups { get; set; }

        public SecurityPrincipalsStatus IgnoredGroups { get; set; }

        public List<SecurityIdentities> ItemSecurityIdentities { get; set; }

        #endregion
    }

}
