using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace RallaRen.Elasticsearch.Models.ElasticResponseModels
{
    /// <summary>
    /// Represents the hits details in general in a search response.
    /// </summary>
    /// <typeparam name="TResultType">
    /// The type of object that the hits contains as _source/>
    /// </typeparam>
    public class HitDetails<TResultType>
    {
        /// <summary>
        /// Read from the "value" member of an object, so a total sent as a bare number will not fit
        /// this shape.
        /// </summary>
        [DataMember(Name = "total")]
        public TotalHits TotalHits { get; set; }

        /// <summary>
        /// Represents the max score not adjusted to recency and other fields.
        /// </summary>
        [DataMember(Name = "max_score")]
        public double? MaxScore { get; set; }

        /// <summary>
        /// The page of hits returned; its length is at most the requested size, not TotalHits.
        /// </summary>
        [DataMember(Name = "hits")]
        public List<Hit<TResultType>> Hits { get; set; }
    }

    /// <summary>
    /// Wraps the total hit count; Count is null when no value is present.
    /// </summary>
    public class TotalHits
    {
        [DataMember(Name = "value")]
        public double? Count { get; set; }
    }

    /// <summary>
    /// Represents a single hit details in a search response.
    /// </summary>
    /// <typeparam name="TResultType">
    /// The type of object that the hit contains as _source/>
    /// </typeparam>
    public class Hit<TResultType>
    {
        /// <summary>
        /// The index that the document belongs to.
        /// </summary>
        [DataMember(Name = "_index")]
        public string Index { get; set; }

        /// <summary>
        /// The document id within Index; Index and Id together identify the document.
        /// </summary>
        [DataMember(Name = "_id")]
        public string Id { get; set; }

        /// <summary>
        /// The final score of the hit.
        /// </summary>
        [DataMember(Name = "_score")]
        public double? Score { get; set; }

        /// <summary>
        /// The metadata of the document attached to the hit.
        /// This should be a strongly typed class.
        /// </summary>
        [DataMember(Name = "_source")]
        public TResultType Metadata { get; set; }

        /// <summary>
        /// A dictionary with field as key and an highlighted version as value.
        /// </summary>
        [DataMember(Name = "highlight")]
        public Dictionary<string, List<string>> Highlight { get; set; }
    }
}
