using RallaRen.Elasticsearch.Helpers;
using RallaRen.Elasticsearch.Models.ModelHelpers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace RallaRen.Elasticsearch.Models.ElasticResponseModels
{
    /// <summary>
    /// This model represent the response from a search query
    /// </summary>
    /// <typeparam name="TResultType">
    /// The type of the models returned by the search.
    /// For a search for videos - this will probably be VideoDocument.
    /// For a search for movies - this will probably be MovieDocument.
    /// </typeparam>
    public class SearchResponse<TResultType> : BaseElasticResponse
    {
        //// General Properties ////
        [DataMember(Name = "took")]
        public double TookMilliseconds { get; set; }

        /// <summary>
        /// When true, the hits are only those gathered before the time limit ran out.
        /// </summary>
        [DataMember(Name = "timed_out")]
        public bool TimedOut { get; set; }

        /// <summary>
        /// The search hits plus their total count and max score.
        /// </summary>
        [DataMember(Name = "hits")]
        public HitDetails<TResultType> HitsInfo { get; set; }

        /// <summary>
        /// Keyed by suggester name; each entry holds one SuggestResponse per analysed token of the
        /// suggest text.
        /// </summary>
        [DataMember(Name = "suggest")]
        public Dictionary<string, List<SuggestResponse>> SuggestResponse { get; set; }

        //// Aggregations Properties ////
        [DataMember(Name = "aggregations")]
        public Dictionary<string, AggregationResponse> Aggregations { get; set; }

        //// Shards Properties ////
        [DataMember(Name = "_shards")]
        public ShardsDetails Shards { get; set; }

        /// <summary>
        /// A scroll_id is a response to a scroll query.
        /// The scroll_id is used when a paginating query wants to skip the aggregations part of the scroll response.
        /// </summary>
        [DataMember(Name = "_scroll_id")]
        public string ScrollId { get; set; }

        /// <summary>
        /// Factory method from a string response from Elasticsearch
        /// </summary>
        /// <param name="rawResponse">The raw response with the SearchResponse body</param>
        /// <returns>A SearchResponse instance</returns>
        public static SearchResponse<TResultType> From(string rawResponse)
        {
            // Deserialize returns null for a null or empty body, so serializedResponse is null
            // here in that case.
            var serializedResponse = SerializationHelper.Deserialize<SearchResponse<TResultType>>(rawResponse);
            // Runs after deserialization, so callers of From never see the empty aggregations this
            // helper strips out.
            if (serializedResponse != null)
                AggregationResponseHelper.RemoveEmptyAggregations(serializedResponse.Aggregations);

            return serializedResponse;
        }
    }

    /// <summary>
    /// Details about the shards the search was run on
    /// </summary>
    public class ShardsDetails
    {
        /// <summary>
        /// The number of shards the search was run on
        /// </summary>
        [DataMember(Name = "total")]
        public int Total { get; set; }

        /// <summary>
        /// The number of successful shards the search was run on
        /// </summary>
        [DataMember(Name = "successful")]
        public int Successful { get; set; }

        /// <summary>
        /// The number of failed shards the search was run on
        /// </summary>
        [DataMember(Name = "failed")]
        public int Failed { get; set; }

        /// <summary>
        /// The number of skipped shards the search was run on
        /// </summary>
        [DataMember(Name = "skipped")]
        public int Skipped { get; set; }

        /// <summary>
        /// Per-shard failure details; null when no failure list is present in the JSON.
        /// </summary>
        [DataMember(Name = "failures")]
        public List<FailedShard> Failures { get; set; }
    }

    /// <summary>
    /// One entry of the shard failures list; Shard is nullable because the JSON may omit it.
    /// </summary>
    public class FailedShard
    {
        [DataMember(Name = "shard")]
        public int? Shard { get; set; }

        [DataMember(Name = "index")]
        public string Index { get; set; }

        [DataMember(Name = "node")]
        public string Node { get; set; }

        [DataMember(Name = "reason")]
        public FailedShardReason Reason { get; set; }

        [DataMember(Name = "status")]
        public string Status { get; set; }
    }

    /// <summary>
    /// Why a shard failed, as reported for that shard.
    /// </summary>
    public class FailedShardReason
    {
        [DataMember(Name = "type")]
        public string Type { get; set; }

        [DataMember(Name = "reason")]
        public string Reason { get; set; }

        [DataMember(Name = "index_uuid")]
        public string IndexUuid { get; set; }

        [DataMember(Name = "index")]
        public string Index { get; set; }
    }
}
