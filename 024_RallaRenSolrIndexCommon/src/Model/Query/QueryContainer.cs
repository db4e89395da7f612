/*
 * Combines any number of query parts, including nested containers, into one Solr query string.
 */
using System.Collections.Generic;
using System.Linq;

namespace RallaRen.SolrIndexCommon.Model.Query
{
    public class QueryContainer : IQuery
    {
        public QueryContainer()
        {
            Queries = new List<IQuery>();
        }

        public List<IQuery> Queries { get; set; }

        public string ToSolr()
        {
            var solrs = new List<string>();
            foreach (var q in Queries)
            {
                solrs.Add(q.ToSolr());
            }
            // Parts are joined with " +", so "a" and "b" give "a +b"; an empty list gives an empty
            // string.
            return string.Join(" +", solrs);
        }
    }
}
