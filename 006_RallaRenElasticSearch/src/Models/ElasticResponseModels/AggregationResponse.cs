using RallaRen.Elasticsearch.Models.ModelHelpers;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace RallaRen.Elasticsearch.Models.ElasticResponseModels
{
    /// <summary>
    /// One named aggregation result, holding either bucket values or a single metric value.
    /// </summary>
    public class AggregationResponse
    {
        /// <summary>
        /// Lazily built from Buckets on first read of AggregationValues, then cached.
        /// </summary>
        private List<AggregationValue> _aggregationValues;

        /// <summary>
        /// A count of the documents that wasn't returned from the bucket aggregation
        /// </summary>
        [DataMember(Name = "sum_other_doc_count")]
        public double? OtherDocCount { get; set; }

        /// <summary>
        /// A list of aggregation values (buckets) returned from a bucket based aggregation
        /// </summary>
        [DataMember(Name = "buckets")]
        private List<Dictionary<string, object>> Buckets { get; set; }

        /// <summary>
        /// A convenience method to get a list of aggregation values from a bucket or metric based aggregation.
        /// </summary>
        public List<AggregationValue> AggregationValues 
        { 
            get
            {
                if (_aggregationValues == null)
                {
                    // Built only once; the setter replaces the cache, and later reads no longer
                    // look at Buckets.
                    _aggregationValues = AggregationResponseHelper.GetAggregationsFromBuckets(Buckets);
                }
                return _aggregationValues;
            }
            set
            {
                _aggregationValues = value;
            }
        }

        /// <summary>
        /// A value from a metric based aggregation
        /// </summary>
        [DataMember(Name = "value")]
        public double? CardinalityCount { get; set; }
    }

    /// <summary>
    /// One bucket of a bucket aggregation; From and To are set only for range-style buckets.
    /// </summary>
    public class AggregationValue
    {
        [DataMember(Name = "key")]
        public string Value { get; set; }

        [DataMember(Name = "doc_count")]
        public long? Count { get; set; }

        [DataMember(Name = "from")]
        public double? From { get; set; }

        [DataMember(Name = "to")]
        public double? To { get; set; }

        [DataMember(Name = "from_as_string")]
        public string FromAsString { get; set; }

        [DataMember(Name = "to_as_string")]
        public string ToAsString { get; set; }

        [DataMember(Name = "aggregations")]
        public Dictionary<string, AggregationResponse> Aggregations { get; set; }

        /// <summary>
        /// Starts with an empty dictionary so nested aggregation lookups never need a null check.
        /// </summary>
        public AggregationValue()
        {
            Aggregations = new Dictionary<string, AggregationResponse>();
        }
    }
}
