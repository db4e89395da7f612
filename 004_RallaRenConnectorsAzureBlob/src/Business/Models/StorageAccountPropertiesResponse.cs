/*
 * Reads only the blob primary endpoint from a storage account properties response, following
 * properties, then primaryEndpoints, then blob; every other field of the response is skipped
 * during deserialization.
 */
using Newtonsoft.Json;

namespace RallaRen.Connectors.AzureBlob.Business.Models
{
    public class StorageAccountPropertiesResponse
    {
        [JsonProperty("properties")]
        public StorageAccountProperties Properties { get; set; }
    }

    public class StorageAccountProperties
    {
        [JsonProperty("primaryEndpoints")]
        public StorageAccountPrimaryEndpoints PrimaryEndpoints { get; set; }
    }

    public class StorageAccountPrimaryEndpoints
    {
        [JsonProperty("blob")]
        public string Blob { get; set; }
    }
}
