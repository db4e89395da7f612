using System.Collections.Generic;
using System.Linq;

namespace RallaRen.Elasticsearch.Models
{
    /// <summary>
    /// A search operation in Elastic.
    /// </summary>
    public class MatchAllQuery
    {
        /// <summary>
        /// Initializes an instance of MatchAllQuery.
        /// </summary>
        public MatchAllQuery()
        {
        }
    }

    /// <summary>
    /// More Like This (MLT) query.  Finds documents that are "like" a given set of
    ///             documents. 
    /// </summary>
    public class MoreLikeThisQuery
    {
        /// <summary>
        /// Fields to compare.
        /// </summary>
        [System.Runtime.Serialization.DataMember(Name = "fields")]
        public List<string> Fields { get; set; }

        /// <summary>
        /// The documents to compare with.  If the aggregation has a minimum document frequency clause
        ///             it will exclude those other documents from the results, even if they are in the list
        ///             provided here. 
        /// </summary>
        [System.Runtime.Serialization.DataMember(Name = "like")]
        public List<ArtificialDocument> LikeThis { get; set; }

        /// <summary>
        /// The minimum number of times a term has to occur within the list of documents provided.  A term appearing fewer
        ///             than this many times is excluded from the set of keywords used in the computation. 
        /// </summary>
        [System.Runtime.Serialization.DataMember(Name = "min_term_freq")]
        public int? MinTermFrequency { get; set; }

        /// <summary>
        /// The minimum number of times a term must appear overall in the index to be included in the list of
        ///             keywords for this term.  If not provided then the value for the <see cref="P:RallaRen.Elasticsearch.Models.MoreLikeThisQuery.MinTermFrequency" /> property
        ///             will be used. 
        /// </summary>
        [System.Runtime.Serialization.DataMember(Name = "min_doc_freq")]
        public int? MinDocumentFrequency
        {
            get { return minDocumentFrequency ?? MinTermFrequency; }
            set { minDocumentFrequency = value; }
        }

        private int? minDocumentFrequency;
    }

    /// <summary>
    /// A placeholder document for use in a <see cref="T:RallaRen.Elasticsearch.Models.MoreLikeThisQuery" /> (or comparable query).  This
    ///             document does not exist on disk. 
    /// </summary>
    public class ArtificialDocument
    {
        /// <summary>
        /// The document as a dictionary (where the key is the field name).
        /// </summary>
        [System.Runtime.Serialization.DataMember(Name = "doc")]
        public Dictionary<string, object> Document { get; set; }
    }

    /// <summary>
    /// A query that matches multiple fields with a single query.
    /// </summary>
    public class MultiMatchQuery
    {
        /// <summary>
        /// Which fields to match on.
        /// </summary>
        [System.Runtime.Serialization.DataMember(Name = "fields")]
        public List<string> Fields { get; set; }

        /// <summary>
        /// The query to execute.
        /// </summary>
        [System.Runtime.Serialization.DataMember(Name = "query")]
        public string Query { get; set; }

        /// <summary>
        /// How terms will be combined in the query.
        /// </summary>
        [System.Runtime.Serialization.DataMember(Name = "operator")]
        public Operator? Operator { get; set; }

        /// <summary>
        /// How to match over multiple fields.
        /// </summary>
        [System.Runtime.Serialization.DataMember(Name = "type")]
        public MultiFieldsMatchMode? MatchMode { get; set; }
    }
}
