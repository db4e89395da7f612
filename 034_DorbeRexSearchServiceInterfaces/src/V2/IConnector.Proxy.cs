#pragma warning disable 1591
namespace DorbeRex.Search.Service.Interfaces.V2 {
    using System;
    using System.Web.Services;
    using System.Web.Services.Protocols;
    using System.Xml.Serialization;
    using System.ComponentModel;
    
    /// <summary>
    /// WebServiceBinding names the SOAP binding "DataConnector" and the XML namespace Invoke uses
    /// for request and response elements. DesignerCategory("code") makes Visual Studio open the
    /// class as code, not in a designer.
    /// </summary>
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Web.Services.WebServiceBindingAttribute(Name="DataConnector", Namespace="http://tempuri.org/")]
    public class ConnectorProxy : System.Web.Services.Protocols.SoapHttpClientProtocol, IConnector {
        /// <summary>
        /// Url keeps its base default, so it has to be assigned before the first call.
        /// </summary>
        public ConnectorProxy() {
        }

        /// <summary>
        /// Timeout is in milliseconds for the underlying WebClientProtocol, so 30000 allows a call
        /// thirty seconds before it fails with a WebException.
        /// </summary>
        public ConnectorProxy(string endpointUrl, int timeOut) {
            this.Url = endpointUrl;
            this.Timeout = timeOut;
        }
        
        /// <summary>
        /// The parameterless attribute gives document-style SOAP with the action and element names
        /// derived from the method name.
        /// </summary>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute()]
        public DiscoveryInfo Describe() {
            // Describe takes no parameters, so an empty array is sent; results[0] holds the
            // deserialized reply body.
            object[] results = this.Invoke("Describe", new object[0]);
            return ((DiscoveryInfo)(results[0]));
        }
        
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute()]
        public WebServiceInfo GetWebServices(TraceLevel tl) {
            // The trace level is the only argument and is serialized as its enum name.
            object[] results = this.Invoke("GetWebServices", new object[] {
                        tl});
            return ((WebServiceInfo)(results[0]));
        }
        
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute()]
        public DataStoreInfoReturn GetAvailableDatastores2(ConnectionInfo conn, CustomPair[] customparams, string filter1, string filter2, string filter3, string templateService, bool loadTemplates, TraceLevel tl) {
            // Invoke pairs array entries with this method's parameters by position, so the order
            // here must match the signature exactly; reordering silently sends values under the
            // wrong element names.
            object[] results = this.Invoke("GetAvailableDatastores2", new object[] {
                        conn,
                        customparams,
                        filter1,
                        filter2,
                        filter3,
                        templateService,
                        loadTemplates,
                        tl});
            return ((DataStoreInfoReturn)(results[0]));
        }
        
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute()]
        public DataStoreTypeReturn GetDatastoreTypes2(ConnectionInfo conn, CustomPair[] customparams, DataStoreInfo datastore, TraceLevel tl) {
            object[] results = this.Invoke("GetDatastoreTypes2", new object[] {
                        conn,
                        customparams,
                        datastore,
                        tl});
            return ((DataStoreTypeReturn)(results[0]));
        }
        
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute()]
        public CrawlReturn Crawl2(ConnectionInfo conn, CustomPair[] customparams, DataStoreInfo datastore, string foldersubId, DataStoreTypeFilter typefilters, string customFilter, string[] allowedExtensions, System.DateTime lastUpdate, bool isIncremental, int maxReturns, int maxFileSize, int crawlID, int contentID, string crawler, int page, TraceLevel tl) {
            // All sixteen arguments go over the wire, including page, foldersubId and crawler,
            // which the adapter drops.
            object[] results = this.Invoke("Crawl2", new object[] {
                        conn,
                        customparams,
                        datastore,
                        foldersubId,
                        typefilters,
                        customFilter,
                        allowedExtensions,
                        lastUpdate,
                        isIncremental,
                        maxReturns,
                        maxFileSize,
                        crawlID,
                        contentID,
                        crawler,
                        page,
                        tl});
            return ((CrawlReturn)(results[0]));
        }
        
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute()]
        public CrawlReturn GetSecurityChanges(ConnectionInfo conn, CustomPair[] customparams, string foldersubid, DataStoreInfo datastore, DataStoreTypeFilter typefilters, string customFilter, System.DateTime lastUpdate, int maxReturns, int crawlID, int contentID, string crawler, TraceLevel tl) {
            // Unlike the adapter, which throws here, this sends GetSecurityChanges to the remote
            // service.
            object[] results = this.Invoke("GetSecurityChanges", new object[] {
                        conn,
                        customparams,
                        foldersubid,
                        datastore,
                        typefilters,
                        customFilter,
                        lastUpdate,
                        maxReturns,
                        crawlID,
                        contentID,
                        crawler,
                        tl});
            return ((CrawlReturn)(results[0]));
        }
        
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute()]
        public ItemReturn ItemData2(ConnectionInfo conn, CustomPair[] customparams, string id, string subid, string foldersubid, DataStoreInfo datastore, DataStoreTypeFilter typefilters, string sharePath, int maxFileSize, string[] allowedExtensions, System.DateTime lastUpdate, bool isIncremental, int crawlID, int contentID, string crawler, bool getmetadata, bool getsecurity, bool getfile, TraceLevel tl) {
            // The getmetadata, getsecurity and getfile flags are sent, so the remote side can
            // honour them.
            object[] results = this.Invoke("ItemData2", new object[] {
                        conn,
                        customparams,
                        id,
                        subid,
                        foldersubid,
                        datastore,
                        typefilters,
                        sharePath,
                        maxFileSize,
                        allowedExtensions,
                        lastUpdate,
                        isIncremental,
                        crawlID,
                        contentID,
                        crawler,
                        getmetadata,
                        getsecurity,
                        getfile,
                        tl});
            return ((ItemReturn)(results[0]));
        }
        
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute()]
        public SystemIdentityInfoReturn GetUsers2(ConnectionInfo conn, CustomPair[] customparams, string additionalColumns, TraceLevel tl) {
            // customparams is sent for every identity call, whereas the adapter discards it.
            object[] results = this.Invoke("GetUsers2", new object[] {
                        conn,
                        customparams,
                        additionalColumns,
                        tl});
            return ((SystemIdentityInfoReturn)(results[0]));
        }
        
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute()]
        public SystemIdentityInfoReturn GetGroups2(ConnectionInfo conn, CustomPair[] customparams, string additionalColumns, TraceLevel tl) {
            object[] results = this.Invoke("GetGroups2", new object[] {
                        conn,
                        customparams,
                        additionalColumns,
                        tl});
            return ((SystemIdentityInfoReturn)(results[0]));
        }
        
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute()]
        public StringArrayReturn GetGroupsUsers2(ConnectionInfo conn, CustomPair[] customparams, string groupId, TraceLevel tl) {
            object[] results = this.Invoke("GetGroupsUsers2", new object[] {
                        conn,
                        customparams,
                        groupId,
                        tl});
            return ((StringArrayReturn)(results[0]));
        }
        
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute()]
        public StringArrayReturn GetGroupsGroups2(ConnectionInfo conn, CustomPair[] customparams, string groupId, TraceLevel tl) {
            object[] results = this.Invoke("GetGroupsGroups2", new object[] {
                        conn,
                        customparams,
                        groupId,
                        tl});
            return ((StringArrayReturn)(results[0]));
        }
        
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute()]
        public ReturnInterface SecuritySyncComplete(ConnectionInfo conn, TraceLevel tl) {
            object[] results = this.Invoke("SecuritySyncComplete", new object[] {
                        conn,
                        tl});
            return ((ReturnInterface)(results[0]));
        }
        
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute()]
        public SecurityItemReturn CheckSecurity2(ConnectionInfo conn, CustomPair[] customparams, SecurityItem[] items, string username, string[] userids, TraceLevel tl) {
            // The whole userids array is serialized, not just its first entry as in the adapter.
            object[] results = this.Invoke("CheckSecurity2", new object[] {
                        conn,
                        customparams,
                        items,
                        username,
                        userids,
                        tl});
            return ((SecurityItemReturn)(results[0]));
        }
        
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute()]
        public bool EnableTroubleshooting2() {
            // No parameters, so an empty array is sent and the reply is unboxed to bool.
            object[] results = this.Invoke("EnableTroubleshooting2", new object[0]);
            return ((bool)(results[0]));
        }
        
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute()]
        public bool DisableTroubleshooting2() {
            object[] results = this.Invoke("DisableTroubleshooting2", new object[0]);
            return ((bool)(results[0]));
        }
        
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute()]
        public byte[] CollectConnectorLogs2(System.DateTime startDate, System.DateTime endDate) {
            // Both dates are serialized as xsd:dateTime values.
            object[] results = this.Invoke("CollectConnectorLogs2", new object[] {
                        startDate,
                        endDate});
            // XmlSerializer carries the byte array as base64 and decodes it back here.
            return ((byte[])(results[0]));
        }
        
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute()]
        public StringArrayReturn GetServers2(ConnectionInfo conn, CustomPair[] customparams, TraceLevel tl) {
            // customparams travels with the request even though only the connection and trace
            // level reach V1 through the adapter.
            object[] results = this.Invoke("GetServers2", new object[] {
                        conn,
                        customparams,
                        tl});
            return ((StringArrayReturn)(results[0]));
        }
    }
}
#pragma warning restore 1591
