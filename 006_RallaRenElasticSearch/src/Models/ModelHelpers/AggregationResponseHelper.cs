/*
 * Turns the loosely typed aggregation part of a search response into AggregationResponse and
 * AggregationValue objects, and prunes aggregations that hold nothing. Bucket maps are read key by
 * key: known keys fill fields of an AggregationValue, and any other key whose value is a map is
 * built as a nested aggregation. That nested aggregation takes a metric "value" and/or a "buckets"
 * list, and each bucket in the list goes back through the same bucket reader, so the recursion
 * follows the JSON nesting depth. Numeric fields are parsed from their text by ConvertToNullable.
 */
using RallaRen.Elasticsearch.Models.ElasticResponseModels;
using System;
using System.Collections.Generic;
using System.Linq;

namespace RallaRen.Elasticsearch.Models.ModelHelpers
{
    public static class AggregationResponseHelper
    {
        /// <summary>
        /// Removes empty aggregations.
        /// </summary>
        /// <param name="aggregations">The aggregations.</param>
        public static void RemoveEmptyAggregations(Dictionary<string, AggregationResponse> aggregations)
        {
            if (aggregations == null) { return; }
            // The keys are copied with ToList before any removal, so changing the dictionary
            // cannot break the running query. An aggregation counts as empty only when it has no
            // bucket values and no metric value. Example: a terms result with zero buckets is
            // removed, but a cardinality result with value 0 is kept, because the count has a
            // value. Only the top level is pruned; nested aggregations are left as they are.
            foreach (var emptyAggregation in aggregations
                    .Where(x => (x.Value.AggregationValues == null || x.Value.AggregationValues.Count == 0)
                                && !x.Value.CardinalityCount.HasValue)
                    .Select(x => x.Key)
                    .ToList())
            {
                aggregations.Remove(emptyAggregation);
            }
        }

        /// <summary>
        /// Gets the aggregations from buckets.
        /// </summary>
        /// <param name="buckets">The buckets.</param>
        /// <returns></returns>
        public static List<AggregationValue> GetAggregationsFromBuckets(List<Dictionary<string, object>> buckets)
        {
            var aggregationValues = new List<AggregationValue>();
            // A null bucket list gives an empty list, never null.
            if (buckets == null) { return aggregationValues; }
            foreach (var bucket in buckets)
            {
                var bucketValue = GetAggregationValueFromBucket(bucket);
                aggregationValues.Add(bucketValue);
            }
            return aggregationValues;
        }

        /// <summary>
        /// Gets the aggregation value from bucket.
        /// </summary>
        /// <param name="bucket">The bucket.</param>
        /// <returns></returns>
        private static AggregationValue GetAggregationValueFromBucket(Dictionary<string, object> bucket)
        {
            var aggregationValue = new AggregationValue();
            // Each key is handled on its own, so key order in the bucket does not change the
            // result.
            foreach (var property in bucket.Keys)
            {
                var value = bucket[property];
                BuildAggregationValue(property, value, aggregationValue);
            }
            return aggregationValue;
        }

        /// <summary>
        /// Builds the aggregation value.
        /// </summary>
        /// <param name="property">The property.</param>
        /// <param name="value">The value.</param>
        /// <param name="aggregationValue">The aggregation value.</param>
        private static void BuildAggregationValue(string property, object value, AggregationValue aggregationValue)
        {
            // Matching is exact and case-sensitive against the snake_case names in the response.
            switch (property)
            {
                case "doc_count":
                    // Example: a doc_count of 42 becomes the text "42", then 42L.
                    aggregationValue.Count = ConvertToNullable<long>(value);
                    break;
                case "key":
                    // Keys may be numbers or strings; a numeric key 5 is stored as "5", and a null
                    // key as an empty string.
                    aggregationValue.Value = value == null ? string.Empty : value.ToString();
                    break;
                case "from":
                    aggregationValue.From = ConvertToNullable<double>(value);
                    break;
                case "to":
                    aggregationValue.To = ConvertToNullable<double>(value);
                    break;
                case "from_as_string":
                    aggregationValue.FromAsString = value == null ? string.Empty : value.ToString();
                    break;
                case "to_as_string":
                    aggregationValue.ToAsString = value == null ? string.Empty : value.ToString();
                    break;
                default:
                    // Every unmatched key goes here; values that are not maps, such as the text of
                    // key_as_string, are dropped without notice.
                    TryAddPipelineAggregation(property, value, aggregationValue.Aggregations);
                    break;
            }
        }

        /// <summary>
        /// Tries the add pipeline aggregation.
        /// </summary>
        /// <param name="property">The property.</param>
        /// <param name="value">The value.</param>
        /// <param name="aggregations">The aggregations.</param>
        private static void TryAddPipelineAggregation(string property, object value, Dictionary<string, AggregationResponse> aggregations)
        {
            // Only string-keyed object maps are taken as nested aggregations; anything else is
            // ignored.
            if (value == null || !(value is Dictionary<string, object> innerAggregation))
            {
                return;
            }
            var aggregation = BuildAggregationResponse(innerAggregation);
            // The bucket's key name becomes the nested aggregation's name. Add throws if that name
            // is already present.
            aggregations.Add(property, aggregation);
        }

        /// <summary>
        /// Builds the aggregation response.
        /// </summary>
        /// <param name="innerAggregation">The inner aggregation.</param>
        /// <returns></returns>
        private static AggregationResponse BuildAggregationResponse(Dictionary<string, object> innerAggregation)
        {
            var aggregation = new AggregationResponse();
            if (innerAggregation.ContainsKey("value"))
            {
                // Metric results such as {"value": 17} give CardinalityCount 17.0; a null "value"
                // gives null.
                aggregation.CardinalityCount = ConvertToNullable<double>(innerAggregation["value"]);
            }

            // With no bucket list, for example a pure metric result, the aggregation carries only
            // its metric value.
            if (!innerAggregation.ContainsKey("buckets")
                || !(innerAggregation["buckets"] is List<object>))
            {
                return aggregation;
            }

            if (!(innerAggregation["buckets"] is List<object> buckets))
            {
                return aggregation;
            }

            foreach (var bucket in buckets)
            {
                // Non-map entries in the bucket list are skipped, not reported.
                if (!(bucket is Dictionary<string, object>))
                {
                    continue;
                }

                var bucketValue = GetAggregationValueFromBucket(bucket as Dictionary<string, object>);
                aggregation.AggregationValues.Add(bucketValue);
            }

            return aggregation;
        }

        /// <summary>
        /// Converts to nullable.
        /// </summary>
        /// <typeparam name="T">The type of the data.</typeparam>
        /// <param name="value">The object.</param>
        /// <returns></returns>
        private static T? ConvertToNullable<T>(object value) where T : struct
        {
            // Null input, or input whose text is empty, gives null rather than a default number.
            if (value == null) { return null; }
            var stringValue = value.ToString();
            if (string.IsNullOrEmpty(stringValue)) { return null; }
            // Parses the text with Convert.ChangeType, which uses the current culture; text that
            // is not a number of type T throws FormatException.
            return (T)Convert.ChangeType(stringValue, typeof(T));
        }
    }
}
