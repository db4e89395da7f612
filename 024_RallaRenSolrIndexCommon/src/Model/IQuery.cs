/*
 * Query parts render themselves to Solr query text through ToSolr.
 */
namespace RallaRen.SolrIndexCommon.Model
{
    public interface IQuery
    {
        string ToSolr();
    }
}
