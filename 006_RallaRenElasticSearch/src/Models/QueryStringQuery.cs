using System.Collections.Generic;
using System.Runtime.Serialization;

namespace RallaRen.Elasticsearch.Models
{
    /// <summary>
    /// A query that matches multiple fields with a single query string search
    ///             (not quite as free-form as the <see cref="T:RallaRen.Elasticsearch.Models.MultiMatchQuery" /> query though).
    /// </summary>
    public class QueryStringQuery
    {
        /// <summary>
        /// Which fields to match on.
        /// </summary>
        [DataMember(Name = "fields")]
        public List<string> Fields { get; set; }

        /// <summary>
        /// The query to execute.
        /// </summary>
        [DataMember(Name = "query")]
        public string Query { get; set; }

        /// <summary>
        /// How terms will be combined in the query.
        /// </summary>
        [DataMember(Name = "default_operator")]
        public Operator? Operator { get; set; }

        /// <summary>
        /// How to match over multiple fields.
        /// </summary>
        [DataMember(Name = "type")]
        public MultiFieldsMatchMode? MatchMode { get; set; }
    }
}
