/*
 * Outcomes of a document operation; each DataMember name gives the lowercase serialized string,
 * such as not_found for Not_Found.
 */
using System.Runtime.Serialization;

namespace RallaRen.Elasticsearch.Models.ElasticResponseModels
{
    public enum IndexResponseResult
    {
        [DataMember(Name = "created")]
        Created,
        [DataMember(Name = "updated")]
        Updated,
        [DataMember(Name = "deleted")]
        Deleted,
        [DataMember(Name = "not_found")]
        Not_Found
    }
}
