/*
 * Holds the four group fields that GetGroupsImpl copies from each Graph group, matching its select
 * list.
 */
namespace RallaRen.Connectors.AzureBlob.Business.Graph
{
    public class GraphGroup
    {
        public string Id { get; set; }
        public string OnPremisesSecurityIdentifier { get; set; }
        public string DisplayName { get; set; }
        public string Mail { get; set; }
    }
}
