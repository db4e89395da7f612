using System.Collections.Generic;

namespace DorbeRex.Search.DataAccess
{
    /// <summary>
    /// Walks group-to-group links upward.
    /// </summary>
    public interface IGroupHierarchyService
    {
        /// <summary>
        /// Gets list of groups that contain group(s) from initialGroupList as its subgroup.
        /// </summary>
        /// <param name="connections">Collection of connections to look for groups in.</param>
        /// <param name="initialGroupList">Collection of group ids, must contain at least one element</param>
        IEnumerable<UserGroupItem> GetParentGroupHierarchy(IEnumerable<int> connections, IEnumerable<int> initialGroupList);
    }
}
