/*
 * Ways a query can match across several fields; each DataMember name is the snake_case serialized
 * string, so BestFields becomes best_fields and PhrasePrefix becomes phrase_prefix.
 */
using System.Runtime.Serialization;

namespace RallaRen.Elasticsearch.Models
{
    public enum MultiFieldsMatchMode
    {
        [DataMember(Name = "best_fields")]
        BestFields,
        [DataMember(Name = "most_fields")]
        MostFields,
        [DataMember(Name = "cross_fields")]
        CrossFields,
        [DataMember(Name = "phrase")]
        Phrase,
        [DataMember(Name = "phrase_prefix")]
        PhrasePrefix,
        [DataMember(Name = "bool_prefix")]
        BoolPrefix
    }
}
