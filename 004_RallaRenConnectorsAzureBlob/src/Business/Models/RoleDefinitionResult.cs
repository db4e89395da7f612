/*
 * Deserializes a role definition down to its permission action strings: properties, then the
 * permissions list, then each entry's actions list. The deserializer ignores the definition's
 * other fields.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace RallaRen.Connectors.AzureBlob.Business.Models
{
    public class RoleDefinitionResult
    {
        [JsonProperty(PropertyName = "properties")]
        public RoleDefinitionProperties Properties { get; set; }
    }

    public class RoleDefinitionProperties
    {
        [JsonProperty(PropertyName = "permissions")]
        public List<RoleDefinitionPermissions> Permissions { get; set; }
    }

    public class RoleDefinitionPermissions
    {
        [JsonProperty(PropertyName = "actions")]
        public List<string> Actions { get; set; }
    }
}
