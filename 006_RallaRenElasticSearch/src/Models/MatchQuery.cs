/*
 * Models the per-field body of a match query: the query text, an optional operator and a
 * minimum_should_match string.
 */
using System.Runtime.Serialization;

namespace RallaRen.Elasticsearch.Models
{
    public class MatchQuery
    {
        [DataMember(Name = "query")]
        public string Query { get; set; }

        [DataMember(Name = "operator")]
        public Operator? Operator { get; set; }

        [DataMember(Name = "minimum_should_match")]
        public string MinimumShouldMatch { get; set; }
    }
}
