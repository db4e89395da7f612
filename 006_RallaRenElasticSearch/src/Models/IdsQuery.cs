/*
 * Models an ids query: the list of document IDs to match.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace RallaRen.Elasticsearch.Models
{
    public class IdsQuery
    {
        [DataMember(Name = "values")]
        public List<string> Values { get; set; }
    }
}
