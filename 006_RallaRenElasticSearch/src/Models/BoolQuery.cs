/*
 * Models the body of a bool query: must, should, must_not and filter lists of ElasticQuery, plus
 * an optional boost. ElasticQuery can itself hold a BoolQuery, so clauses nest to any depth.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace RallaRen.Elasticsearch.Models
{
    public class BoolQuery
    {
        [DataMember(Name = "must")]
        public List<ElasticQuery> Must { get; set; }

        [DataMember(Name = "should")]
        public List<ElasticQuery> Should { get; set; }

        [DataMember(Name = "must_not")]
        public List<ElasticQuery> MustNot { get; set; }

        [DataMember(Name = "filter")]
        public List<ElasticQuery> Filter { get; set; }

        [DataMember(Name = "boost")]
        public double? Boost { get; set; }
    }
}
