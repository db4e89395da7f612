using System.Web.Services;

namespace DorbeRex.Search.Service.Interfaces.V4
{
    /// <summary>
    /// IDatasetConnector
    /// The primary interface that all dataset connectors must implement
    /// </summary>
    public interface IDatasetConnector
    {
        /// <summary>
        /// Describe
        /// Returns an instance of DiscoveryService detailing all the properties and methods supported by this service.
        /// </summary>
        /// <returns></returns>
        DSDiscoveryInfo Describe();

        /// <summary>
        /// Returns the parameter names the customFilter query expects. These are supplied later as
        /// CustomPair values to ItemDataset.
        /// </summary>
        StringArrayReturn Params(ConnectionInfo conn, string customFilter, TraceLevel tl);

        /// <summary>
        /// Runs the customFilter query with the given param values and returns the result as a
        /// dataset.
        /// </summary>
        DataSetReturn ItemDataset(ConnectionInfo conn, string customFilter, CustomPair[] param, TraceLevel tl);

        /// <summary>
        /// Runs customFilter without parameter values to return a sample dataset, for example for
        /// previews.
        /// </summary>
        DataSetReturn SampleDataset(ConnectionInfo conn, string customFilter, TraceLevel tl);

        /// <summary>
        /// Lists the servers reachable through the connection, using the V1-style trace level in
        /// place of the common request parameters.
        /// </summary>
        StringArrayReturn GetServers(ConnectionInfo conn, TraceLevel tl);

        /// <summary>
        /// Lists the datastores available to dataset queries. The parameters match the V2
        /// GetAvailableDatastores2, minus customparams.
        /// </summary>
        DataStoreInfoReturn GetAvailableDatastores(ConnectionInfo conn, string filter1, string filter2, string filter3, 
            string templateService, bool loadTemplates, TraceLevel tl);
    }
}
