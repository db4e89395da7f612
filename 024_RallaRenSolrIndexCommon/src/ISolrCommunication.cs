/*
 * Declares asynchronous calls that send text or raw bytes to a Solr collection, its admin
 * endpoints or the cluster API, each returning the response as a string.
 */
using System.Threading.Tasks;

namespace RallaRen.SolrIndexCommon
{
    public interface ISolrCommunication
    {
        Task<string> PostToSolrAsync(string collection, string commandUrl, string contentType, string text);

        Task<string> PostToSolrAsync(string collection, string commandUrl, byte[] body);

        Task<string> GetFromSolrAsync(string collection, string commandUrl);

        Task<string> GetFromSolrAdminAsync(string commandUrl);

        Task<string> PostToSolrAdminAsync(string commandUrl, byte[] body);

        Task<string> PostToClusterApiAsync(string commandUrl, string text);
    }
}
