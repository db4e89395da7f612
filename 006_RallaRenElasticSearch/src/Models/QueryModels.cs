/*
 * Defines the query and aggregation trees that a search body carries. ElasticQuery has one
 * property per clause type, and it nests: BoolQuery lists, Aggregation.Filter and highlight
 * queries all hold further ElasticQuery values. Aggregation.Aggregations holds sub-aggregations of
 * the same type, keyed by name. The two kNN shapes are kept out of serialization and reach the
 * JSON only through the computed knn member.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace RallaRen.Elasticsearch.Models
{
    /// <summary>
    /// Elastic Query
    /// </summary>
    public class ElasticQuery
    {
        /// <summary>
        /// Match query.
        /// </summary>
        [DataMember(Name = "match")]
        public Dictionary<string, MatchQuery> MatchQuery { get; set; }

        /// <summary>
        /// More Like This query
        /// </summary>
        [DataMember(Name = "more_like_this")]
        public MoreLikeThisQuery MoreLikeThis { get; set; }

        /// <summary>
        ///  Match all query 
        /// </summary>
        [DataMember(Name = "match_all")]
        public MatchAllQuery MatchAllQuery { get; set; }

        /// <summary>
        /// Query string query 
        /// </summary>
        [DataMember(Name = "query_string")]
        public QueryStringQuery QueryStringQuery { get; set; }

        /// <summary>
        ///  Bool query
        /// </summary>
        [DataMember(Name = "bool")]
        public BoolQuery BoolQuery { get; set; }

        /// <summary>
        /// Term query
        /// </summary>
        [DataMember(Name = "term")]
        public Dictionary<string, TermQuery> TermQuery { get; set; }

        /// <summary>
        /// Terms query 
        /// </summary>
        [DataMember(Name = "terms")]
        public Dictionary<string, List<string>> Terms { get; set; }

        /// <summary>
        /// Range query
        /// </summary>
        [DataMember(Name = "range")]
        public Dictionary<string, RangeQuery> RangeQuery { get; set; }

        /// <summary>
        /// Exists query
        /// </summary>
        [DataMember(Name = "exists")]
        public ExistsQuery ExistsQuery { get; set; }

        /// <summary>
        /// Multi match query
        /// </summary>
        [DataMember(Name = "multi_match")]
        public MultiMatchQuery MultiMatch { get; set; }

        /// <summary>
        /// Ids query
        /// </summary>
        [DataMember(Name = "ids")]
        public IdsQuery IdsQuery { get; set; }

        /// <summary>
        /// ElasticKnnQuery
        /// </summary>
        [IgnoreDataMember()]
        public ElasticKnnQuery Knn { get; set; }

        /// <summary>
        /// Like Knn, this is ignored by the serializer; the knn key comes from KnnOrAWSKnn below.
        /// Both operands are cast to dynamic because ElasticKnnQuery and this dictionary share no
        /// common type, so ?? would not compile without the cast. With Knn set, Knn is returned
        /// even if AWSKnn is also set. With Knn null, the dictionary is returned, and with both
        /// null the result is null.
        /// </summary>
        [IgnoreDataMember()]
        public Dictionary<string, AWSKnnQuery> AWSKnn { get; set; }

        /// <summary>
        /// KnnOrAWSKNN query
        /// </summary>
        [DataMember(Name = "knn")]
        public dynamic KnnOrAWSKnn => (dynamic)Knn ?? (dynamic)AWSKnn;

        /// <summary>
        /// Fuzzy query
        /// </summary>
        [DataMember(Name = "fuzzy")]
        public Dictionary<string, FuzzyQuery> FuzzyQuery { get; set; }
    }

    /// <summary>
    /// One aggregation definition with a slot for each kind. Filter reuses the full ElasticQuery
    /// model, and Aggregations recurses into this type for named sub-aggregations.
    /// </summary>
    public class Aggregation
    {
        [DataMember(Name = "filter")]
        public ElasticQuery Filter { get; set; }

        [DataMember(Name = "terms")]
        public TermsAggregation TermsAggregation { get; set; }

        [DataMember(Name = "date_range")]
        public DateRangeAggregation DateRangeAggregation { get; set; }

        /// <summary>
        /// The property is named NumericRangeAggregation but serializes as range; the date variant
        /// above uses date_range.
        /// </summary>
        [DataMember(Name = "range")]
        public RangeAggregation NumericRangeAggregation { get; set; }

        /// <summary>
        /// Cardinality and the metric kinds below all share BasicFieldAggregation, which carries
        /// only a field name.
        /// </summary>
        [DataMember(Name = "cardinality")]
        public BasicFieldAggregation CardinalityAggregation { get; set; }

        [DataMember(Name = "sum")]
        public BasicFieldAggregation SumAggregation { get; set; }

        [DataMember(Name = "avg")]
        public BasicFieldAggregation AvgAggregation { get; set; }

        [DataMember(Name = "min")]
        public BasicFieldAggregation MinAggregation { get; set; }

        [DataMember(Name = "max")]
        public BasicFieldAggregation MaxAggregation { get; set; }

        [DataMember(Name = "value_count")]
        public BasicFieldAggregation ValueCountAggregation { get; set; }

        [DataMember(Name = "aggs")]
        public Dictionary<string, Aggregation> Aggregations { get; set; }
    }

    public class TermsAggregation
    {
        [DataMember(Name = "field")]
        public string Field { get; set; }

        [DataMember(Name = "size")]
        public double? Size { get; set; }

        [DataMember(Name = "min_doc_count")]
        public double? MinDocCount { get; set; }

        /// <summary>
        /// Maps each ordering key to a SortOrder, serialized as the order object.
        /// </summary>
        [DataMember(Name = "order")]
        public Dictionary<string, SortOrder> Order { get; set; }
    }

    /// <summary>
    /// Buckets a field into the listed DateRange entries; their string From and To bounds are read
    /// using DateFormat, which is sent as format.
    /// </summary>
    public class DateRangeAggregation
    {
        [DataMember(Name = "field")]
        public string Field { get; set; }

        [DataMember(Name = "format")]
        public string DateFormat { get; set; }

        [DataMember(Name = "ranges")]
        public List<DateRange> DateRanges { get; set; }
    }

    /// <summary>
    /// Numeric counterpart of DateRangeAggregation, with double bounds in NumericRange and no
    /// format member.
    /// </summary>
    public class RangeAggregation
    {
        [DataMember(Name = "field")]
        public string Field { get; set; }

        [DataMember(Name = "ranges")]
        public List<NumericRange> NumericRanges { get; set; }
    }

    public class BasicFieldAggregation
    {
        [DataMember(Name = "field")]
        public string Field { get; set; }
    }
}
