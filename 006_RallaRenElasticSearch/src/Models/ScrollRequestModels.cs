using System.Net.Http;
using System.Runtime.Serialization;

namespace RallaRen.Elasticsearch.Models
{
    /// <summary>
    /// Reindexing Request
    /// </summary>
    public class ElasticReindexRequest
    {
        /// <summary>
        /// Source of reindexing
        /// </summary>
        [DataMember(Name = "source")]
        public ReindexSource Source { get; set; }

        /// <summary>
        /// Destination of reindexing
        /// </summary>
        [DataMember(Name = "dest")]
        public ReindexDestination Destination { get; set; }
    }

    /// <summary>
    /// Reindexing Source.
    /// </summary>
    public class ReindexSource
    {
        /// <summary>
        /// Index to search
        /// </summary>
        [DataMember(Name = "index")]
        public string Index { get; set; }
    }

    /// <summary>
    /// Reindex Destitination
    /// </summary>
    public class ReindexDestination
    {
        /// <summary>
        /// Destitnation Index
        /// </summary>
        [DataMember(Name = "index")]
        public string Index { get; set; }
    }
}
