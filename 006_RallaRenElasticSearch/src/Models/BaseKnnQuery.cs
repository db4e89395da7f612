/*
 * Holds the integer k and boost, tagged "k" and "boost", shared by both kNN query classes.
 */
using System.Runtime.Serialization;

namespace RallaRen.Elasticsearch.Models
{
    public class BaseKnnQuery
    {
        [DataMember(Name = "k")]
        public int K { get; set; }

        [DataMember(Name = "boost")]
        public int Boost { get; set; }

    }
}
