/*
 * Models the per-field body of a term query: the exact value to match and an optional boost.
 */
using System.Runtime.Serialization;

namespace RallaRen.Elasticsearch.Models
{
    public class TermQuery
    {
        [DataMember(Name = "value")]
        public string Value { get; set; }

        [DataMember(Name = "boost")]
        public double? Boost { get; set; }
    }
}
