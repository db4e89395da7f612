/*
 * kNN query adding a field name, a query vector and a candidate count to the k and boost from
 * BaseKnnQuery.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace RallaRen.Elasticsearch.Models
{
    public class ElasticKnnQuery : BaseKnnQuery
    {
        [DataMember(Name = "field")]
        public string Field { get; set; }

        [DataMember(Name = "query_vector")]
        public List<double> QueryVector { get; set; }

        [DataMember(Name = "num_candidates")]
        public int NumCandidates { get; set; }
    }
}
