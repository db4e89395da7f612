/*
 * Picks a connector client implementation from the interface name reported in a connector's
 * discovery info, and supplies the client used for discovery itself.
 */
using DorbeRex.Search.Service.Interfaces;
using System;

namespace DorbeRex.Search.Service.WebClients
{
    public static class DataConnectorClientFactory
    {
        /// <summary>
        /// Matching is exact and case-sensitive. Only the version 2 adapter receives
        /// legacyParameters, and any other name, including null, throws InvalidOperationException.
        /// </summary>
        public static IConnectorClient CreateClient(DiscoveryInfo discoveryInfo, ConnectorLegacyParameters legacyParameters = null, int? timeout = null)
        {
            switch (discoveryInfo.InterfaceName)
            {
                case "iCustomConnector2":
                    return new DataConnector2Adapter(legacyParameters, timeout);

                case "iCustomConnector3":
                    return new DataConnector3Adapter(timeout);

                default:
                    throw new InvalidOperationException($"Interface name '{discoveryInfo.InterfaceName}' is not supported");
            }
        }

        public static IConnectorDiscoveryClient CreateDiscoveryClient()
        {
            // Discovery always goes through the version 2 adapter, with null legacy parameters and
            // timeout.
            return new DataConnector2Adapter(null, null);
        }
    }
}
