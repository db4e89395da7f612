using RallaRen.Elasticsearch.Interfaces;
using RallaRen.Elasticsearch.Models;

namespace RallaRen.Elasticsearch.Clients
{
    /// <summary>
    /// The client implementation for Elasticsearch v7.X 
    /// </summary>
    public class ElasticClientV7 : ElasticClientBase, IElasticClient
    {
        /// <summary>
        /// Version 7 servers use the "_doc" type segment in document paths.
        /// </summary>
        public ElasticClientV7(IElasticRequestsManager elasticRequestsManager) :base(elasticRequestsManager, "_doc")
        {
        }

        /// <summary>
        /// Gets the version of the browsed server.
        /// </summary>
        /// <returns>Returns the version of the browsed server as an ElasticVersion object.</returns>
        public override ElasticVersion GetVersion()
        {
            return ElasticVersion.V7;
        }
    }
}
