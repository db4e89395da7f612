#region Using Directives

using System.Collections.Generic;
using System.Runtime.Serialization;

#endregion

namespace RallaRen.Elasticsearch.Models
{
    /// <summary>
    /// An Elastic Property needed to create an index mapping. 
    /// </summary>
    public class ElasticProperty
    {
        /// <summary>
        /// Whether to index the field or not. 
        /// </summary>
        [DataMember(Name="index")]
        public bool Index { get; set; }

        /// <summary>
        /// The field's type. 
        /// </summary>
        [DataMember(Name = "type")]
        public string Type { get; set; }

        /// <summary>
        /// Date format as per Elasticsearch date formats.
        /// </summary>
        [DataMember(Name = "format")]
        public string Format { get; set; }

        /// <summary>
        /// The field name. 
        /// </summary>
        [DataMember(Name = "name")]
        public string Name { get; set; }

        /// <summary>
        /// Sub-fields (https://www.elastic.co/guide/en/elasticsearch/reference/1.3/mapping-multi-field-type.html).
        /// </summary>
        [DataMember(Name = "properties")]
        public Dictionary<string, MappingProperties> Properties { get; set; }
    }
}
