/*
 * Models one group membership for a connection and derives two views of it: the comma-separated
 * GroupLevels text parsed into integers, and a colon-joined identifier string that is built once
 * and then cached.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace RallaRen.Search.WebApp.LegacyApi.Models
{

    public class UserGroup
    {

        /// <summary>
        /// Meta wrapper object containing ConnectionId, GroupId, and Security Levels
        /// </summary>
        public int ConnectionId { get; set; }
        public int GroupId { get; set; }
        public string GroupLevels { get; set; }
        /// <summary>
        /// Reparses GroupLevels on every read into a new list. For example, "0,2" gives [0, 2] and
        /// blank text gives an empty list; a non-numeric entry makes int.Parse throw.
        /// </summary>
        public List<int> GroupLevelsList
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(GroupLevels))
                    return GroupLevels.Split(',').ToList().Select(int.Parse).ToList();
                else
                    return new List<int>();
            }
        }



        private string _uniqueId = null;

        public string UniqueId
        {
            get
            {
                // Built on first read. For example, ConnectionId 5, GroupId 12 and GroupLevels
                // "0,1" give "5:12:0,1", or "5:12" when there are no levels; later property
                // changes do not alter the cached value.
                if (string.IsNullOrEmpty(_uniqueId))
                {
                    var sb = new StringBuilder();

                    sb.AppendFormat("{0}:{1}", ConnectionId, GroupId);
                    // GroupLevels can be empty when responding Item Level Security requested.
                    if (!string.IsNullOrEmpty(GroupLevels))
                        sb.AppendFormat(":{0}", GroupLevels);

                    _uniqueId = sb.ToString();

                    return _uniqueId;
                }

                return _uniqueId;
            }
        }
    }
}
