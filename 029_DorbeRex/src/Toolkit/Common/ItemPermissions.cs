/*
 * Carries an item's permissions split four ways: granted and denied, each for groups and for
 * users. All four start as empty lists, so they can be enumerated without null checks unless a
 * setter assigns null.
 */
using System.Collections.Generic;
using System.Security.Permissions;
using DorbeRex.Search.Service.Interfaces.V4;

namespace DorbeRex.Toolkit.Common {
    public class ItemPermissions {
        public ItemPermissions() {
            GrantGroupsPermissions = new List<Permission>();
            DenyGroupsPermissions = new List<Permission>();
            GrantUsersPermissions = new List<Permission>();
            DenyUsersPermissions = new List<Permission>();
        }

        #region Публичные поля и свойства

        public IEnumerable<Permission> GrantGroupsPermissions { get; set; }

        public IEnumerable<Permission> DenyGroupsPermissions { get; set; }

        public IEnumerable<Permission> GrantUsersPermissions { get; set; }

        public IEnumerable<Permission> DenyUsersPermissions { get; set; }

        #endregion
    }
}
