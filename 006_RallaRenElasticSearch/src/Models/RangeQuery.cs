using System.Runtime.Serialization;

namespace RallaRen.Elasticsearch.Models
{
    /// <summary>
    /// The bounds are strings, so dates and numbers share one type; DateFormat tells how dates are
    /// parsed.
    /// </summary>
    public class RangeQuery
    {
        /// <summary>
        /// Greater than or equal to.
        /// </summary>
        [DataMember(Name = "gte")]
        public string GreaterThanOrEqualTo { get; set; }

        /// <summary>
        /// Greater than.
        /// </summary>
        [DataMember(Name = "gt")]
        public string GreaterThan { get; set; }

        /// <summary>
        /// Less than or equal to.
        /// </summary>
        [DataMember(Name = "lte")]
        public string LessThanOrEqualTo { get; set; }

        /// <summary>
        /// Less than.
        /// </summary>
        [DataMember(Name = "lt")]
        public string LessThan { get; set; }

        /// <summary>
        /// Format to use for dates.
        /// </summary>
        [DataMember(Name = "format")]
        public string DateFormat { get; set; }

        /// <summary>
        /// Boost for this query.
        /// </summary>
        [DataMember(Name = "boost")]
        public double? Boost { get; set; }
    }
}
