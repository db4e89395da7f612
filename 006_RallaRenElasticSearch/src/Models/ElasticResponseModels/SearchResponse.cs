/*
 * Gives a non-generic search response whose documents are loose string-to-object maps. One From
 * parses raw JSON and then drops top-level aggregations that carry no data. The other copies a
 * generic response of the same document type into this type, field by field.
 */
using RallaRen.Elasticsearch.Helpers;
using RallaRen.Elasticsearch.Models.ModelHelpers;
using System.Collections.Generic;

namespace RallaRen.Elasticsearch.Models.ElasticResponseModels
{
    public class SearchResponse : SearchResponse<Dictionary<string, object>>
    {
        /// <summary>
        /// Hides the generic From, so callers of this type always get empty aggregations pruned.
        /// </summary>
        public static new SearchResponse From(string rawResponse)
        {
            var searchResponse = SerializationHelper.Deserialize<SearchResponse>(rawResponse);
            // Only the null result is guarded here; RemoveEmptyAggregations returns early on null
            // aggregations itself.
            if (searchResponse != null)
                AggregationResponseHelper.RemoveEmptyAggregations(searchResponse.Aggregations);

            return searchResponse;
        }
        /// <summary>
        /// Object-valued members are assigned, not cloned, so the copy shares them with the source.
        /// No pruning runs. A null argument throws NullReferenceException.
        /// </summary>
        public static SearchResponse From(SearchResponse<Dictionary<string, object>> searchResponse)
        {
            return new SearchResponse
            {
                TookMilliseconds = searchResponse.TookMilliseconds,
                TimedOut = searchResponse.TimedOut,
                HitsInfo = searchResponse.HitsInfo,
                SuggestResponse = searchResponse.SuggestResponse,
                Aggregations = searchResponse.Aggregations,
                Shards = searchResponse.Shards,
                ScrollId = searchResponse.ScrollId,
                TotalTimeMilliseconds = searchResponse.TotalTimeMilliseconds,
                IsValid = searchResponse.IsValid,
                RawResponse = searchResponse.RawResponse,
                Error = searchResponse.Error,
                Status = searchResponse.Status
            };
        }
    }
}
