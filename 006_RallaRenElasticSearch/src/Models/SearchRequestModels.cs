/*
 * Defines the bodies of scroll and search calls. ElasticSearchRequest gathers paging (Size
 * defaults to 10 and From to 0), the ElasticQuery tree, named aggregations, source filtering,
 * collapsing, sorting, highlighting and suggesters. The classes after it give the shapes of those
 * sections. Three members are kept out of the serialized body: a raw JSON string, a flag to use
 * it, and extra URL query parameters.
 */
using System.Collections.Generic;
using System.Net.Http;
using System.Runtime.Serialization;

namespace RallaRen.Elasticsearch.Models
{
    /// <summary>
    /// Scrolling Request
    /// </summary>
    public class ElasticScrollRequest
    {
        /// <summary>
        /// Scroll time out
        /// </summary>
        [DataMember(Name = "scroll")]
        public string TimeOut { get; set; }

        /// <summary>
        /// Scroll Id
        /// </summary>
        [DataMember(Name = "scroll_id")]
        public string Id { get; set; }
    }

    /// <summary>
    /// Search Request base
    /// </summary>
    public class ElasticSearchRequest
    {
        /// <summary>
        /// Size of the search request The maximum is 10000
        /// </summary>
        [DataMember(Name = "size")]
        public int Size { get; set; } = 10;

        /// <summary>
        /// From
        /// </summary>
        [DataMember(Name = "from")]
        public int From { get; set; }

        /// <summary>
        /// Query
        /// </summary>
        [DataMember(Name = "query")]
        public ElasticQuery Query { get; set; }

        /// <summary>
        /// Aggregations
        /// </summary>
        [DataMember(Name = "aggs")]
        public Dictionary<string, Aggregation> Aggregations { get; set; }

        /// <summary>
        /// Source filter
        /// </summary>
        [DataMember(Name = "_source")]
        public SourceFilter Source { get; set; }

        /// <summary>
        /// Collapse filter
        /// </summary>
        [DataMember(Name = "collapse")]
        public CollapseSpecification Collapse { get; set; }

        /// <summary>
        /// Sort
        /// </summary>
        [DataMember(Name = "sort")]
        public List<Dictionary<string, SortSpecification>> Sort { get; set; }

        /// <summary>
        /// Highlight specification
        /// </summary>
        [DataMember(Name = "highlight")]
        public HighlightSpecification Highlight { get; set; }

        /// <summary>
        /// Whether to count each match.
        /// </summary>
        [DataMember(Name = "track_total_hits")]
        public bool TrackTotalHits { get; set; }

        /// <summary>
        /// Spell check.
        /// </summary>
        [DataMember(Name = "suggest")]
        public Dictionary<string, ElasticSuggest> Suggest { get; set; }

        /// <summary>
        /// Not serialized. It pairs with UseRawJson, but this class does not link them, so setting
        /// one does not set the other.
        /// </summary>
        [IgnoreDataMember]
        public string RawRequestJson { get; set; }

        [IgnoreDataMember]
        public bool UseRawJson { get; set; }

        /// <summary>
        /// Also not serialized; values are strings, so they must already be formatted as text.
        /// </summary>
        [IgnoreDataMember]
        public Dictionary<string, string> AdditionalUrlQueryParameters { get; set; }

        /// <summary>
        /// Serializers that honour the ShouldSerialize&lt;Name&gt; pattern, such as
        /// Newtonsoft.Json, skip track_total_hits when this returns false. With TrackTotalHits
        /// false the key is left out; with true, true is written.
        /// </summary>
        public bool ShouldSerializeTrackTotalHits()
        {
            return TrackTotalHits;
        }
    }

    /// <summary>
    /// Highlight settings: tags placed around matches, fragment count, per-field highlighter types
    /// keyed by field name, and an optional separate query for highlighting.
    /// </summary>
    public class HighlightSpecification
    {
        [DataMember(Name = "pre_tags")]
        public List<string> PreTags { get; set; }

        [DataMember(Name = "post_tags")]
        public List<string> PostTags { get; set; }

        [DataMember(Name = "number_of_fragments")]
        public double? NumberOfFragments { get; set; }

        [DataMember(Name = "require_field_match")]
        public bool? RequireFieldMatch { get; set; }

        [DataMember(Name = "highlight_query")]
        public ElasticQuery HighlightQuery { get; set; }

        [DataMember(Name = "fields")]
        public Dictionary<string, FieldHighlightSpecification> Fields { get; set; }
    }

    public class FieldHighlightSpecification
    {
        [DataMember(Name = "type")]
        public HighlighterType? HighlighterType { get; set; }
    }

    /// <summary>
    /// Names the single field whose values collapse the hits.
    /// </summary>
    public class CollapseSpecification
    {
        [DataMember(Name = "field")]
        public string Field { get; set; }
    }

    /// <summary>
    /// Field names or patterns to include in or exclude from each hit's _source.
    /// </summary>
    public class SourceFilter
    {
        [DataMember(Name = "includes")]
        public List<string> Includes { get; set; }

        [DataMember(Name = "excludes")]
        public List<string> Excludes { get; set; }
    }

    /// <summary>
    /// Sort is a list of dictionaries from field name to this spec, and list order sets priority.
    /// For example, [{price: desc}, {name: asc}] sorts by price first, then by name.
    /// </summary>
    public class SortSpecification
    {
        [DataMember(Name = "order")]
        public SortOrder Order { get; set; }
    }
}
