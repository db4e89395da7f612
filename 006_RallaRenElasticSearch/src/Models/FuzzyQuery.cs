/*
 * Models the per-field body of a fuzzy query: the value, plus optional fuzziness, prefix length,
 * expansion limit, transpositions flag and rewrite method.
 */
using System.Runtime.Serialization;

namespace RallaRen.Elasticsearch.Models
{
    public class FuzzyQuery
    {
        [DataMember(Name = "value")]
        public string Value { get; set; }

        /// <summary>
        /// Declared dynamic so that either a number or a string can be assigned.
        /// </summary>
        [DataMember(Name = "fuzziness")]
        public dynamic Fuzziness { get; set; }

        [DataMember(Name = "prefix_length")]
        public int? PrefixLength { get; set; }

        [DataMember(Name = "max_expansions")]
        public int? MaxExpansions { get; set; }

        [DataMember(Name = "transpositions")]
        public bool? Transpositions { get; set; }

        [DataMember(Name = "rewrite")]
        public string rewrite { get; set; }
    }
}
