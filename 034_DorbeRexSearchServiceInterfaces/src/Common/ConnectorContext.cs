/*
 * Caches connector facts for callers. The version is read from the connector's type once, at
 * construction, while DescribeConnector runs only on the first DescribeCache read, under a
 * thread-safe Lazy that also caches any exception it throws.
 */
using System;
using DorbeRex.Search.Service.Interfaces.Common;

namespace DorbeRex.Search.Service.Interfaces.Common
{
    internal class ConnectorContext : ICustomConnectorContext
    {
        private readonly string _version;
        private readonly Lazy<DiscoveryInfo> _discoveryInfo;

        public ConnectorContext(iCustomConnector3 connector)
        {
            _version = Utilities.GetConnectorVersion(connector.GetType());
            _discoveryInfo = new Lazy<DiscoveryInfo>(connector.DescribeConnector, true);
        }

        public DiscoveryInfo DescribeCache => _discoveryInfo.Value;

        public string GetConnectorVersion()
        {
            return _version;
        }
    }
}
