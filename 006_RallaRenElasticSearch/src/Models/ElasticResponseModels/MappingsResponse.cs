/*
 * Reads a mappings response keyed by index name into a dictionary and wraps it. Each index's
 * "mappings" object keeps "properties" and "_meta" as loose string-to-object maps, with no field
 * typing.
 */
using RallaRen.Elasticsearch.Helpers;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace RallaRen.Elasticsearch.Models.ElasticResponseModels
{
    public class MappingsResponse : BaseElasticResponse
    {
        [DataMember]
        public Dictionary<string, Mappings> IndexMapping { get; set; }

        public static new MappingsResponse From(string rawResponse)
        {
            var result = SerializationHelper.Deserialize<Dictionary<string, Mappings>>(rawResponse);
            // Validity means only that deserialization returned a map; Status and Error are never
            // filled from the body.
            return new MappingsResponse { IndexMapping = result, IsValid = result != null };
        }
    }

    public class Mappings
    {
        [DataMember(Name = "mappings")]
        public Properties Mapping { get; set; }
    }

    public class Properties
    {
        [DataMember(Name = "properties")]
        public Dictionary<string, object> PropertyNames { get; set; }

        [DataMember(Name = "_meta")]
        public Dictionary<string, object> Metadata { get; set; }

    }
}
