/*
 * One role assignment from that list. Only its properties object is read, which gives the assigned
 * principal's id and the id of the role definition it grants.
 */
using Newtonsoft.Json;

namespace RallaRen.Connectors.AzureBlob.Business.Models
{
    public class RoleAssignmentsValue
    {
        [JsonProperty(PropertyName = "properties")]
        public RoleAssignmentsProperties Properties { get; set; }
    }

    public class RoleAssignmentsProperties
    {
        [JsonProperty(PropertyName = "principalId")]
        public string PrincipalId { get; set; }

        [JsonProperty(PropertyName = "roleDefinitionId")]
        public string RoleDefinitionId { get; set; }
    }
}
