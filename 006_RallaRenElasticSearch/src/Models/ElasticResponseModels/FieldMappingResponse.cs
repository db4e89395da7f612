/*
 * Reads a field-mapping response, whose top level is keyed by index name, into a dictionary that
 * is then wrapped in this class. Each index holds mappings keyed by name, and each of those holds
 * mapping entries keyed by name that resolve to MappingProperties.
 */
using RallaRen.Elasticsearch.Helpers;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace RallaRen.Elasticsearch.Models.ElasticResponseModels
{
    public class FieldMappingResponse : BaseElasticResponse
    {
        [DataMember]
        public Dictionary<string, IndexMappings> IndexMapping { get; set; }

        public static new FieldMappingResponse From(string rawResponse)
        {
            var result = SerializationHelper.Deserialize<Dictionary<string, IndexMappings>>(rawResponse);
            // IsValid only reflects whether deserialization returned a map. Status and Error stay
            // at their defaults, because the body is never read as the envelope.
            return new FieldMappingResponse { IndexMapping = result, IsValid = result != null };
        }
    }

    public class IndexMappings
    {
        [DataMember(Name = "mappings")]
        public Dictionary<string, FieldMapping> Mappings { get; set; }
    }

    public class FieldMapping
    {
        [DataMember(Name = "mapping")]
        public Dictionary<string, MappingProperties> Mapping { get; set; }
    }

}
