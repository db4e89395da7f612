using System.Collections.Generic;
using System.Runtime.Serialization;

namespace RallaRen.Elasticsearch.Models
{
    /// <summary>
    /// Mapping properties for index creation.
    /// </summary>
    public class MappingProperties
    {
        /// <summary>
        /// Whether to index the field or not.
        /// </summary>
        [DataMember(Name = "index")]
        public bool? Index { get; set; }

        /// <summary>
        /// Number of embedding dimensions
        /// </summary>
        [DataMember(Name = "dims")]
        public int? Dims { get; set; }

        /// <summary>
        /// Field Type.  For a list of type see <a href="https://www.elastic.co/guide/en/elasticsearch/reference/current/mapping-types.html">here</a>.
        /// </summary>
        [DataMember(Name = "type")]
        public string Type { get; set; }

        /// <summary>
        /// Fiedl name.  Unused during mapping creation.
        /// </summary>
        [IgnoreDataMember]
        public string Name { get; set; }

        /// <summary>
        /// Term vector option <see cref="ElasticResponseModels.TermVectorOption"/>.
        /// </summary>
        [DataMember(Name = "term_vector")]
        public ElasticResponseModels.TermVectorOption? TermVector { get; set; }

        /// <summary>
        /// Date format as per Elasticsearch date formats.
        /// </summary>
        [DataMember(Name = "format")]
        public string Format { get; set; }

        /// <summary>
        /// Whether score calculation for this field (https://www.elastic.co/guide/en/elasticsearch/reference/current/index-modules-similarity.html) should be default or BM25
        /// </summary>
        [DataMember(Name = "similarity")]
        public string Similarity { get; set; }

        /// <summary>
        /// Subfields.  For example, a field called "nested_field" can contain an object with subfields "a" and "b"; 
        ///             A query on "nest_field.a" will query only field "a".  Queries that do net specify subfield may query granular subfields or the complete field.
        /// </summary>
        [DataMember(Name = "fields")]
        public Dictionary<string, ElasticProperty> Fields { get; set; }


        /// <summary>
        /// Properties for complex types.
        /// </summary>
        [DataMember(Name = "properties")]
        public Dictionary<string, MappingProperties> Properties { get; set; }

        /// <summary>
        /// index_options.
        /// </summary>
        [DataMember(Name = "index_options")]
        public Dictionary<string, object> IndexOptions { get; set; }

        /// <summary>
        /// inference_id.
        /// </summary>
        [DataMember(Name = "inference_id")]
        public string InferenceId { get; set; }

        /// <summary>
        /// method.
        /// </summary>
        [DataMember(Name = "method")]
        public Dictionary<string, object> Method { get; set; }

        /// <summary>
        /// dimension.
        /// </summary>
        [DataMember(Name = "dimension")]
        public int? Dimension { get; set; }

        /// <summary>
        /// space_type.
        /// </summary>
        [DataMember(Name = "space_type")]
        public string SpaceType { get; set; }

    }
}
