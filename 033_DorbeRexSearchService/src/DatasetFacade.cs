/*
 * Forwards dataset discovery and retrieval requests to a remote custom dataset connector. Each
 * method opens a new connector proxy through CommonServiceMethods.GetConnection, either from a URL
 * with credentials and authentication mode or from a stored connection item with additional
 * fields. It then makes one call on that proxy and returns the result; only Describe changes it,
 * by filling in a default interface name. The connection timeout comes from a static field that
 * the constructor loads, so an instance must be constructed before any call relies on it.
 */
using System;
using System.Net;
using RallaRen.Search.Security;
using DorbeRex.Search.DataAccess;
using DorbeRex.Search.Logging;
using DorbeRex.Search.Service.Interfaces;
using DorbeRex.Search.Service.Interfaces.Contracts;
using DorbeRex.Toolkit.Common;
using CustomDataset = DorbeRex.Search.Service.Interfaces.DatasetConnectorProxy;

namespace DorbeRex.Search.Service
{
    /// <summary>
    /// A service class which facilitates access to a custom dataset connector. Interacts with the CustomDataset methods.
    /// </summary>
    public class DatasetFacade : IDatasetFacade
    {
        /// <summary>
        /// Static, so it is shared by all instances; each constructor call reloads it and
        /// overwrites the value every other instance sees. It is the timeout for every connection
        /// this class opens.
        /// </summary>
        private static int _connectorServiceTimeout;
        private static int _connectorServiceJobsTimeout;

        /// <summary>
        /// Initializes a new instance of the <see cref="DatasetFacade"/>  class.
        /// </summary>
        public DatasetFacade()
        {
            // These reads run on every construction rather than once per process, because the
            // static fields are assigned here and not in a static constructor.
            _connectorServiceTimeout = CommonServiceMethods.GetConnectorServiceTimeout();
            _connectorServiceJobsTimeout = CommonServiceMethods.GetConnectorServiceJobsTimeout();
        }


    public DSDiscoveryInfo Describe(string url, System.Net.NetworkCredential credentials, AuthenticationMode authenticationMode)
    {
        // The URL-based overload of GetConnection finds the connector by address and authenticates
        // with the given credentials and mode. The data methods below use the connection-item
        // overload instead.
        var customDataset = CommonServiceMethods.GetConnection<CustomDataset>(url, credentials, authenticationMode, _connectorServiceTimeout);
        var d = customDataset.Describe();

            // The result is assumed to be a DInfo, and any other DSDiscoveryInfo type makes this
            // cast throw InvalidCastException. A null or empty interface name is replaced with
            // "iCustomDataset", so callers always receive a non-empty name.
            if (String.IsNullOrEmpty(((DInfo)d).InterfaceName))
            {
                ((DInfo)d).InterfaceName = "iCustomDataset";
            }

            return d;
        }


        public StringArrayReturn GetParams
                (
                    ConnectionInfo connInfo


            , string customFilter
            , CustomPair[] param
            , TraceLevel tl
            , DSDiscoveryInfo discInfo
            , DsConnectionItem connectionItem
            , ServiceAdditionalConnectionFields additionalFields
        )
        {
			
            // Each call builds a new proxy from the connection item and its additional fields, and
            // no connection is cached between calls.
            var customDataset = CommonServiceMethods.GetConnection<CustomDataset, DsConnectionItem>(connectionItem, additionalFields, _connectorServiceTimeout);
            var d = customDataset.Params(connInfo, customFilter, tl);
            return d;
        }

        public DataSetReturn GetItemDataset(ConnectionInfo connInfo, string customFilter, CustomPair[] param, TraceLevel tl, DSDiscoveryInfo discInfo, DsConnectionItem connectionItem, ServiceAdditionalConnectionFields additionalFields)
        {
            var customDataset = CommonServiceMethods.GetConnection<CustomDataset, DsConnectionItem>(connectionItem, additionalFields, _connectorServiceTimeout);
            // Unlike GetParams and the item-based SampleDataset, this call passes the custom
            // parameter pairs through to the connector.
            var d = customDataset.ItemDataset(connInfo, customFilter, param, tl);
            return d;
        }

        public DataSetReturn SampleDataset(ConnectionInfo connInfo, string customFilter, CustomPair[] param, TraceLevel tl, DSDiscoveryInfo discInfo, DsConnectionItem connectionItem, ServiceAdditionalConnectionFields additionalFields)
        {
            var customDataset = CommonServiceMethods.GetConnection<CustomDataset, DsConnectionItem>(connectionItem, additionalFields, _connectorServiceTimeout);
            var d = customDataset.SampleDataset(connInfo, customFilter, tl);
            return d;
        }

        public DataSetReturn SampleDataset(string url, NetworkCredential credentials, AuthenticationMode authMode, DSDiscoveryInfo discInfo, TraceLevel tl)
        {
            var customDataset = CommonServiceMethods.GetConnection<CustomDataset>(url, credentials, authMode, _connectorServiceTimeout);
            // This overload has no connection info or filter, so both are sent to the connector as
            // null.
            var d = customDataset.SampleDataset(null, null, tl);
            return d;
        }

        public StringArrayReturn GetServers(string url, NetworkCredential credentials, AuthenticationMode authMode, DSDiscoveryInfo discInfo, ConnectionInfo connInfo, TraceLevel tl)
        {
            var customDataset = CommonServiceMethods.GetConnection<CustomDataset>(url, credentials, authMode, _connectorServiceTimeout);
            // The connection is opened by URL, but connInfo is still passed to the connector with
            // the request.
            var d = customDataset.GetServers(connInfo, tl);
            return d;
        }

        public DataStoreInfoReturn GetDatastores(ConnectionInfo connInfo, string filter1, string filter2, string filter3, string templateService, bool loadTemplates, TraceLevel tl, DSDiscoveryInfo discInfo, DsConnectionItem connectionItem, ServiceAdditionalConnectionFields additionalFields)
        {
            var customDataset = CommonServiceMethods.GetConnection<CustomDataset, DsConnectionItem>(connectionItem, additionalFields, _connectorServiceTimeout);
            // The three filters, the template service name and the loadTemplates flag go to
            // GetAvailableDatastores in the same order they arrive.
            var d = customDataset.GetAvailableDatastores(connInfo, filter1, filter2, filter3, templateService, loadTemplates, tl);
            return d;
        }
    }
}
