/*
 * Sort directions, which their DataMember names serialize as asc and desc.
 */
using System.Runtime.Serialization;

namespace RallaRen.Elasticsearch.Models
{
    public enum SortOrder
    {
        [DataMember(Name = "asc")]
        Ascending,
        [DataMember(Name = "desc")]
        Descending,
    }
}
