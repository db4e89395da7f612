/*
 * Holds the result of resolving one account: a status, plus the users, groups and expanded group
 * source ids it resolved to.
 */
using System.Collections.Generic;
using DorbeRex.Search.DataAccess;
using DorbeRex.Search.Service.Interfaces.V4;

namespace DorbeRex.Search.Common.Security
{
    public class SecurityDefinition
    {
        /// <summary>
        /// Starts all three collections empty, so resolvers can add to them without null checks.
        /// </summary>
        public SecurityDefinition()
        {
            this.Users = new List<SystemIdentityInfo>();
            this.Groups = new List<SystemIdentityInfo>();
            this.AdditionalExpandedGroups = new HashSet<string>();
        }
        public ENUM_RESOLVEACCOUNT Status { get; set; }
        public List<SystemIdentityInfo> Users { get; set; }
        public List<SystemIdentityInfo> Groups { get; set; }
        public HashSet<string> AdditionalExpandedGroups { get; set; }
    }
}
