/*
 * Deserializes a role assignment list response, whose assignments sit in the JSON value array.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace RallaRen.Connectors.AzureBlob.Business.Models
{
    public class RoleAssignmentsResult
    {
        [JsonProperty(PropertyName = "value")]
        public List<RoleAssignmentsValue> Value { get; set; }
    }
}
