using System.Runtime.Serialization;

namespace RallaRen.Elasticsearch.Models
{
    /// <summary>
    ///     Models clause to get data where a field exists or not
    /// </summary>
    public class ExistsQuery
    {
        /// <summary>
        ///     Name of the query clause
        /// </summary>
        [DataMember(Name = "_name")]
        public string Name { get; set; }

        /// <summary>
        ///     Boost applied to the score
        /// </summary>
        [DataMember(Name = "boost")]
        public double? Boost { get; set; }

        /// <summary>
        ///     Field path to apply the clause to
        /// </summary>
        [DataMember(Name = "field")]
        public string Field { get; set; }
    }
}
