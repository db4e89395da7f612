/*
 * Highlighter choices whose DataMember names are the serialized strings, with FastVector written
 * as fvh.
 */
using System.Runtime.Serialization;

namespace RallaRen.Elasticsearch.Models
{
    public enum HighlighterType
    {
        [DataMember(Name = "unified")]
        Unified,
        [DataMember(Name = "plain")]
        Plain,
        [DataMember(Name ="fvh")]
        FastVector
    }
}
