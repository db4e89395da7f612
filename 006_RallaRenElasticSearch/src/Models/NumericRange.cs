using System.Runtime.Serialization;

namespace RallaRen.Elasticsearch.Models
{
    /// <summary>
    /// From and To are strings so they can hold dates in the format set by the owning aggregation.
    /// </summary>
    public class DateRange
    {
        /// <summary>
        /// From.
        /// </summary>
        [DataMember(Name = "from")]
        public string From { get; set; }

        /// <summary>
        /// To.
        /// </summary>
        [DataMember(Name = "to")]
        public string To { get; set; }

        /// <summary>
        /// Key.
        /// </summary>
        [DataMember(Name = "key")]
        public string Key { get; set; }
    }
    /// <summary>
    /// Both bounds are nullable, so a range with only one bound stays open on the other side.
    /// </summary>
    public class NumericRange
    {
        /// <summary>
        /// From.
        /// </summary>
        [DataMember(Name = "from")]
        public double? From { get; set; }

        /// <summary>
        /// To.
        /// </summary>
        [DataMember(Name = "to")]
        public double? To { get; set; }

        /// <summary>
        /// Key.
        /// </summary>
        [DataMember(Name = "key")]
        public string Key { get; set; }
    }
}
