/*
 * Produces an IGraphClient for a tenant, certificate name and application id.
 */
namespace RallaRen.Connectors.AzureBlob.Business.Graph
{
    public interface IGraphClientFactory
    {
        IGraphClient Create(string tenant, string certificateName, string appId);
    }
}
