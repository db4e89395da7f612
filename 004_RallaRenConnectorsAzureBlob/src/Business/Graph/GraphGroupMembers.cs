/*
 * Members of one group: user principal names, not ids, in UserIds, and group ids in GroupIds.
 */
using System.Collections.Generic;

namespace RallaRen.Connectors.AzureBlob.Business.Graph
{
    public class GraphGroupMembers
    {
        public List<string> UserIds { get; set; }
        public List<string> GroupIds { get; set; }
    }
}
