/*
 * Returns the client CacheManager holds for this tenant, certificate name and app id, or builds a
 * GraphClient and stores it there when none is held.
 */
namespace RallaRen.Connectors.AzureBlob.Business.Graph
{
    public class GraphClientFactory : IGraphClientFactory
    {
        /// <summary>
        /// Read once per process; falls back to the public Graph endpoint when GraphEndpoint is
        /// unset.
        /// </summary>
        private static readonly string url = System.Configuration.ConfigurationManager.AppSettings["GraphEndpoint"] ?? "https://graph.microsoft.com";

        public IGraphClient Create(string tenantName, string certificateName, string appId)
        {
            var cacheMgr = new CacheManager();
            var client = cacheMgr.GetClient(tenantName, certificateName, appId);
            if (client == null)
            {
                client = new GraphClient(url, tenantName, certificateName, appId);
                cacheMgr.PopulateClient(tenantName, certificateName, appId, client);
            }

            return client;
        }
    }
}
