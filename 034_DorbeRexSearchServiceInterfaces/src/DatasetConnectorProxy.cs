using System.ComponentModel;
using System.Web.Services;
using System.Web.Services.Protocols;

namespace DorbeRex.Search.Service.Interfaces
{
    /// <summary>
    /// SOAP client for a remote V1 to V3 dataset connector; each call goes out under its own
    /// operation name with the arguments in signature order.
    /// </summary>
    [DesignerCategory("code")]
    [WebServiceBinding(Name = "DataConnector", Namespace = "http://tempuri.org/")]
    public class DatasetConnectorProxy : SoapHttpClientProtocol, IDatasetConnector
    {
        public DatasetConnectorProxy(string endpointUrl)
        {
            Url = endpointUrl;
        }

        [SoapDocumentMethod]
        public DSDiscoveryInfo Describe()
        {
            return (DSDiscoveryInfo)Invoke("Describe", new object[0])[0];
        }

        [SoapDocumentMethod]
        public StringArrayReturn Params(ConnectionInfo conn, string customFilter, TraceLevel tl)
        {
            return (StringArrayReturn)Invoke("Params", new object[] { conn, customFilter, tl })[0];
        }

        [SoapDocumentMethod]
        public DataSetReturn ItemDataset(ConnectionInfo conn, string customFilter, CustomPair[] param, TraceLevel tl)
        {
            return (DataSetReturn)Invoke("ItemDataset", new object[] { conn, customFilter, param, tl })[0];
        }

        [SoapDocumentMethod]
        public DataSetReturn SampleDataset(ConnectionInfo conn, string customFilter, TraceLevel tl)
        {
            return (DataSetReturn)Invoke("SampleDataset", new object[] { conn, customFilter, tl })[0];
        }

        [SoapDocumentMethod]
        public StringArrayReturn GetServers(ConnectionInfo conn, TraceLevel tl)
        {
            return (StringArrayReturn)Invoke("GetServers", new object[] { conn, tl })[0];
        }

        [SoapDocumentMethod]
        public DataStoreInfoReturn GetAvailableDatastores(ConnectionInfo conn, string filter1, string filter2, string filter3, string templateService, bool loadTemplates, TraceLevel tl)
        {
            return (DataStoreInfoReturn)Invoke("GetAvailableDatastores", new object[] { conn, filter1, filter2, filter3, templateService, loadTemplates, tl })[0];
        }
    }
}

namespace DorbeRex.Search.Service.Interfaces.V4
{
    using System.Linq;

    /// <summary>
    /// SOAP client for a remote V4 dataset connector. As with the V4 connector proxy, the action
    /// and element names are the interface's qualified member names.
    /// </summary>
    [DesignerCategory("code")]
    [WebServiceBinding(Name = "DataConnector", Namespace = "http://tempuri.org/")]
    public class DatasetConnectorProxy : SoapHttpClientProtocol, IDatasetConnector
    {
        private const string Prefix = "DorbeRex.Search.Service.Interfaces.V4.IDatasetConnector.";

        public DatasetConnectorProxy(string endpointUrl)
        {
            Url = endpointUrl;
        }

        [SoapDocumentMethod("http://tempuri.org/" + Prefix + "Describe", RequestElementName = Prefix + "Describe", ResponseElementName = Prefix + "DescribeResponse")]
        [return: System.Xml.Serialization.XmlElement(Prefix + "DescribeResult")]
        public DSDiscoveryInfo Describe()
        {
            return (DSDiscoveryInfo)Invoke("Describe", new object[0])[0];
        }

        [SoapDocumentMethod("http://tempuri.org/" + Prefix + "Params", RequestElementName = Prefix + "Params", ResponseElementName = Prefix + "ParamsResponse")]
        [return: System.Xml.Serialization.XmlElement(Prefix + "ParamsResult")]
        public StringArrayReturn Params(ConnectionInfo conn, string customFilter, TraceLevel tl)
        {
            return (StringArrayReturn)Invoke("Params", new object[] { conn, customFilter, tl })[0];
        }

        [SoapDocumentMethod("http://tempuri.org/" + Prefix + "ItemDataset", RequestElementName = Prefix + "ItemDataset", ResponseElementName = Prefix + "ItemDatasetResponse")]
        [return: System.Xml.Serialization.XmlElement(Prefix + "ItemDatasetResult")]
        public DataSetReturn ItemDataset(ConnectionInfo conn, string customFilter, CustomPair[] param, TraceLevel tl)
        {
            return (DataSetReturn)Invoke("ItemDataset", new object[] { conn, customFilter, param, tl })[0];
        }

        [SoapDocumentMethod("http://tempuri.org/" + Prefix + "SampleDataset", RequestElementName = Prefix + "SampleDataset", ResponseElementName = Prefix + "SampleDatasetResponse")]
        [return: System.Xml.Serialization.XmlElement(Prefix + "SampleDatasetResult")]
        public DataSetReturn SampleDataset(ConnectionInfo conn, string customFilter, TraceLevel tl)
        {
            return (DataSetReturn)Invoke("SampleDataset", new object[] { conn, customFilter, tl })[0];
        }

        [SoapDocumentMethod("http://tempuri.org/" + Prefix + "GetServers", RequestElementName = Prefix + "GetServers", ResponseElementName = Prefix + "GetServersResponse")]
        [return: System.Xml.Serialization.XmlElement(Prefix + "GetServersResult")]
        public StringArrayReturn GetServers(ConnectionInfo conn, TraceLevel tl)
        {
            return (StringArrayReturn)Invoke("GetServers", new object[] { conn, tl })[0];
        }

        [SoapDocumentMethod("http://tempuri.org/" + Prefix + "GetAvailableDatastores", RequestElementName = Prefix + "GetAvailableDatastores", ResponseElementName = Prefix + "GetAvailableDatastoresResponse")]
        [return: System.Xml.Serialization.XmlElement(Prefix + "GetAvailableDatastoresResult")]
        public DataStoreInfoReturn GetAvailableDatastores(ConnectionInfo conn, string filter1, string filter2, string filter3, string templateService, bool loadTemplates, TraceLevel tl)
        {
            return (DataStoreInfoReturn)Invoke("GetAvailableDatastores", new object[] { conn, filter1, filter2, filter3, templateService, loadTemplates, tl })[0];
        }
    }

    /// <summary>
    /// Exposes a V1 to V3 dataset connector through the V4 contract: arguments are downgraded and
    /// returns upgraded by VersionConverter; a null return stays null.
    /// </summary>
    public class DatasetConnectorAdapter : IDatasetConnector
    {
        private readonly Interfaces.IDatasetConnector _baseConnector;

        public DatasetConnectorAdapter(Interfaces.IDatasetConnector baseConnector)
        {
            _baseConnector = baseConnector;
        }

        public DSDiscoveryInfo Describe()
        {
            return _baseConnector.Describe()?.UpgradeVersion();
        }

        public StringArrayReturn Params(ConnectionInfo conn, string customFilter, TraceLevel tl)
        {
            return _baseConnector.Params(conn?.DowngradeVersion(), customFilter, VersionConverter.DowngradeEnum(tl))?.UpgradeVersion();
        }

        public DataSetReturn ItemDataset(ConnectionInfo conn, string customFilter, CustomPair[] param, TraceLevel tl)
        {
            return _baseConnector.ItemDataset(conn?.DowngradeVersion(), customFilter, param?.Select(p => p?.DowngradeVersion()).ToArray(), VersionConverter.DowngradeEnum(tl))?.UpgradeVersion();
        }

        public DataSetReturn SampleDataset(ConnectionInfo conn, string customFilter, TraceLevel tl)
        {
            return _baseConnector.SampleDataset(conn?.DowngradeVersion(), customFilter, VersionConverter.DowngradeEnum(tl))?.UpgradeVersion();
        }

        public StringArrayReturn GetServers(ConnectionInfo conn, TraceLevel tl)
        {
            return _baseConnector.GetServers(conn?.DowngradeVersion(), VersionConverter.DowngradeEnum(tl))?.UpgradeVersion();
        }

        public DataStoreInfoReturn GetAvailableDatastores(ConnectionInfo conn, string filter1, string filter2, string filter3, string templateService, bool loadTemplates, TraceLevel tl)
        {
            return _baseConnector.GetAvailableDatastores(conn?.DowngradeVersion(), filter1, filter2, filter3, templateService, loadTemplates, VersionConverter.DowngradeEnum(tl))?.UpgradeVersion();
        }
    }
}
