using System.Net;
using DorbeRex.Search.DataAccess;

namespace DorbeRex.Search.Service
{
    /// <summary>
    /// A client for discovery processes
    /// </summary>
    public interface IConnectorDiscoveryClient
    {
        /// <summary>
        /// Discovery works from a url and credentials alone, before any connection item exists.
        /// </summary>
        Interfaces.DiscoveryInfo Describe(string url, NetworkCredential credentials, AuthenticationMode authenticationMode);
    }
}
