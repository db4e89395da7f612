using System.Runtime.Serialization;

namespace RallaRen.Elasticsearch.Models.ElasticResponseModels
{
    /// <summary>
    /// A field mapping's term_vector setting, under the names Elasticsearch uses.
    /// </summary>
    public enum TermVectorOption
    {
        [DataMember(Name = "no")]
        No,
        [DataMember(Name = "with_positions_offsets")]
        WithPositionsOffsets,
    }
}
