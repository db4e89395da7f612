/*
 * Declares dataset and database discovery operations, using DSDiscoveryInfo and DsConnectionItem
 * where the connector client uses DiscoveryInfo and ConnectionItem. Describe returns a
 * DSDiscoveryInfo, the type every other member takes as an argument, and each of those members
 * also takes a TraceLevel.
 */
using System.Net;
using DorbeRex.Search.DataAccess;

namespace DorbeRex.Search.Service
{
    /// <summary>
    /// Facade for dataset/database discovery processes
    /// </summary>
    public interface IDatasetFacade
    {
        Interfaces.DSDiscoveryInfo Describe(string url, NetworkCredential credentials, AuthenticationMode authenticationMode);
        Interfaces.DataStoreInfoReturn GetDatastores(Interfaces.ConnectionInfo connInfo, string filter1, string filter2, string filter3, string templateService, bool loadTemplates, Interfaces.TraceLevel tl, Interfaces.DSDiscoveryInfo discInfo, DsConnectionItem connectionItem, ServiceAdditionalConnectionFields additionalFields);
        /// <summary>
        /// GetItemDataset, GetParams and the first SampleDataset share one parameter list; only
        /// their return types differ.
        /// </summary>
        Interfaces.DataSetReturn GetItemDataset(Interfaces.ConnectionInfo connInfo, string customFilter, Interfaces.CustomPair[] param, Interfaces.TraceLevel tl, Interfaces.DSDiscoveryInfo discInfo, DsConnectionItem connectionItem, ServiceAdditionalConnectionFields additionalFields);
        Interfaces.StringArrayReturn GetParams(Interfaces.ConnectionInfo connInfo, string customFilter, Interfaces.CustomPair[] param, Interfaces.TraceLevel tl, Interfaces.DSDiscoveryInfo discInfo, DsConnectionItem connectionItem, ServiceAdditionalConnectionFields additionalFields);
        /// <summary>
        /// Takes a url and credentials like Describe but no DsConnectionItem.
        /// </summary>
        Interfaces.StringArrayReturn GetServers(string url, NetworkCredential credentials, AuthenticationMode authMode, Interfaces.DSDiscoveryInfo discInfo, Interfaces.ConnectionInfo connInfo, Interfaces.TraceLevel tl);
        Interfaces.DataSetReturn SampleDataset(Interfaces.ConnectionInfo connInfo, string customFilter, Interfaces.CustomPair[] param, Interfaces.TraceLevel tl, Interfaces.DSDiscoveryInfo discInfo, DsConnectionItem connectionItem, ServiceAdditionalConnectionFields additionalFields);
        /// <summary>
        /// Overload for sampling straight from a url and credentials, with no ConnectionInfo or
        /// DsConnectionItem.
        /// </summary>
        Interfaces.DataSetReturn SampleDataset(string url, NetworkCredential credentials, AuthenticationMode authMode, Interfaces.DSDiscoveryInfo discInfo, Interfaces.TraceLevel tl);
    }
}
