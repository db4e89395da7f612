using System.Collections.Generic;
using System.Net.Http;
using System.Runtime.Serialization;
using Utf8Json;

namespace RallaRen.Elasticsearch.Models
{
    /// <summary>
    /// An Elastic mapping request for an index. 
    /// </summary>
    public class ElasticPutMappingRequest
    {
        /// <summary>
        /// Mapping properties. 
        /// </summary>
        [DataMember(Name="properties")]
        public Dictionary<string, MappingProperties> Properties { get; set; }

        /// <summary>
        /// Custom metadata for the index.  (Not required)
        /// </summary>
        [DataMember(Name="_meta")]
        public Dictionary<string, object> Metadata { get; set; }
    }
}
