/*
 * Contract exposing a connector's self-description, returned as DiscoveryInfo by Describe.
 */
using DorbeRex.Search.Service.Interfaces.Common;

namespace DorbeRex.Search.Service.Interfaces.Contracts
{
    public interface IDataConnectorDiscovery
    {
        DiscoveryInfo Describe();
    }
}
