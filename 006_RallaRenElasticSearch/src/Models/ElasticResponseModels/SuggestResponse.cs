/*
 * Maps the suggest part of a search response. Each SuggestResponse holds the text it was produced
 * for and a list of options, and each option pairs a suggested text with its score, bound by
 * DataMember names.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace RallaRen.Elasticsearch.Models.ElasticResponseModels
{
    public class SuggestResponse
    {
        [DataMember(Name = "text")]
        public string Text { get; set; }

        [DataMember(Name = "options")]
        public List<SpellCheckOptionsResponse> SpellCheckOptionsResponse { get; set; }
    }

    public class SpellCheckOptionsResponse
    {
        [DataMember(Name = "text")]
        public string Text { get; set; }

        [DataMember(Name = "score")]
        public double Score { get; set; }
    }
}
