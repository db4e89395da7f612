/*
 * Models one entry of the suggest section: the text to check and a term suggester that names the
 * source field and the suggest mode.
 */
using System.Runtime.Serialization;

namespace RallaRen.Elasticsearch.Models
{
    public class ElasticSuggest
    {
        [DataMember(Name = "text")]
        public string Text { get; set; }

        [DataMember(Name = "term")]
        public ElasticSpellCheckTerm Term { get; set; }

        /// <summary>
        /// Term is created up front so callers can set Term.Field without a null check.
        /// </summary>
        public ElasticSuggest()
        {
            Term = new ElasticSpellCheckTerm();
        }
    }
    public class ElasticSpellCheckTerm
    {
        /// <summary>
        /// Field to take the suggested terms from.
        /// </summary>
        [DataMember(Name = "field")]
        public string Field { get; set; }

        [DataMember(Name = "suggest_mode")]
        public string SuggestMode { get; set; } = "always";
    }
}
