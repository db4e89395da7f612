
/*
 * Cached connector description and version, as ConnectorContext provides them.
 */
namespace DorbeRex.Search.Service.Interfaces
{
    public interface ICustomConnectorContext
    {
        DiscoveryInfo DescribeCache { get; }
        string GetConnectorVersion();
    }
}
