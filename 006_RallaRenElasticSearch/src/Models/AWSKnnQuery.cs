/*
 * Adds a "vector" list of doubles to the k and boost inherited from BaseKnnQuery.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace RallaRen.Elasticsearch.Models
{
    public class AWSKnnQuery : BaseKnnQuery
    {
        [DataMember(Name = "vector")]
        public List<double> Vector { get; set; }
    }
}
