/*
 * Calls a remote SOAP data connector over HTTP using document-style messages, with one method per
 * remote operation. Each method puts its arguments into an object array in declared order and
 * passes that array, with the operation name, to the inherited Invoke. It then casts element 0 of
 * the returned array to the declared result type. No state is kept between calls except the Url
 * and Timeout inherited from SoapHttpClientProtocol, so each call is a separate request, and Url
 * must be set before the first call.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Web.Services;
using System.Web.Services.Protocols;
using System.Xml.Serialization;
namespace DorbeRex.Search.Service.Interfaces.V1
{
    /// <summary>
    /// DesignerCategory("code") makes the Visual Studio designer open this class as plain code
    /// rather than as a component surface. WebServiceBinding gives the binding name and the XML
    /// namespace that the SOAP elements are written under, so the namespace must match what the
    /// service expects.
    /// </summary>
    [DesignerCategory("code")]
    [WebServiceBinding(Name = "DataConnector", Namespace = "http://tempuri.org/")]
    public class ConnectorProxy : SoapHttpClientProtocol, IConnector
    {
        /// <summary>
        /// Leaves Url unset, so the caller must assign Url (and optionally Timeout) before invoking
        /// any operation.
        /// </summary>
        public ConnectorProxy() { }
        /// <summary>
        /// Timeout is in milliseconds and limits each synchronous call; for example, 30000 gives
        /// each request 30 seconds before it fails with a WebException.
        /// </summary>
        public ConnectorProxy(string endpointUrl, int timeOut)
        {
            this.Url = endpointUrl;
            this.Timeout = timeOut;
        }
        /// <summary>
        /// Invoke finds the operation by this method's name and its SoapDocumentMethod attribute.
        /// The empty array means the request carries no parameters, and element 0 of the result is
        /// the return value.
        /// </summary>
        [SoapDocumentMethod]
        public DiscoveryInfo Describe()
        {
            return ((DiscoveryInfo)(this.Invoke("Describe", new object[] { })[0]));
        }
        /// <summary>
        /// The five values must stay in the signature's order, because Invoke serializes the array
        /// by position against this method's parameters; reordering them would send values under
        /// the wrong element names.
        /// </summary>
        [SoapDocumentMethod()]
        public DataStoreInfoReturn GetAvailableDatastores(ConnectionInfo conn, string filter1, string filter2, string filter3, TraceLevel tl)
        {
            return ((DataStoreInfoReturn)(this.Invoke("GetAvailableDatastores", new object[] {
                        conn,
                        filter1,
                        filter2,
                        filter3,
                        tl })[0]));
        }
        [SoapDocumentMethod()]
        public DataStoreTypeReturn GetDatastoreTypes(ConnectionInfo conn, DataStoreInfo datastore, TraceLevel tl)
        {
            return ((DataStoreTypeReturn)(this.Invoke("GetDatastoreTypes", new object[] {
                        conn,
                        datastore,
                        tl })[0]));
        }
        /// <summary>
        /// Both full and incremental crawls go through this one operation and differ only in the
        /// isIncremental and lastUpdate values that are sent.
        /// </summary>
        [SoapDocumentMethod()]
        public CrawlReturn Crawl(ConnectionInfo conn, CustomPair[] customparams, DataStoreInfo datastore, DataStoreTypeFilter typefilters, string customFilter, string[] allowedExtensions, DateTime lastUpdate, bool isIncremental, int maxReturns, TraceLevel tl, int crawlID)
        {
            return ((CrawlReturn)(this.Invoke("Crawl", new object[] {
                        conn,
                        customparams,
                        datastore,
                        typefilters,
                        customFilter,
                        allowedExtensions,
                        lastUpdate,
                        isIncremental,
                        maxReturns,
                        tl,                        
                        crawlID})[0]));
        }
        /// <summary>
        /// The argument order differs from Crawl: crawlID, contentID and crawler follow maxReturns,
        /// and tl comes last. The array mirrors that order and returns the same CrawlReturn type as
        /// Crawl.
        /// </summary>
        [SoapDocumentMethod()]
        public CrawlReturn GetSecurityChanges(ConnectionInfo conn, CustomPair[] customparams, string foldersubid, DataStoreInfo datastore, DataStoreTypeFilter typefilters, string customFilter, DateTime lastUpdate, int maxReturns, int crawlID, int contentID, string crawler, TraceLevel tl)
        {
            return ((CrawlReturn)(this.Invoke("GetSecurityChanges", new object[] {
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
                        tl})[0]));
        }
        /// <summary>
        /// The thirteen arguments span three declaration lines; the array lists them in the same
        /// sequence, with datastoretypeid and sharePath between typefilters and maxFileSize.
        /// </summary>
        [SoapDocumentMethod()]
        public ItemReturn ItemData(ConnectionInfo conn, CustomPair[] customparams, string id, string subid, DataStoreInfo datastore,
            DataStoreTypeFilter typefilters, string datastoretypeid, string sharePath, int maxFileSize, string[] allowedExtensions,
            DateTime lastUpdate, bool isIncremental, TraceLevel tl)
        {
            return ((ItemReturn)(this.Invoke("ItemData", new object[] {
                        conn,
                        customparams,
                        id,
                        subid,
                        datastore,
                        typefilters,
                        datastoretypeid,
                        sharePath,
                        maxFileSize,
                        allowedExtensions,
                        lastUpdate,
                        isIncremental,
                        tl})[0]));
        }
        [SoapDocumentMethod()]
        public SystemIdentityInfoReturn GetUsers(ConnectionInfo conn, string additionalColumns, TraceLevel tl)
        {
            return ((SystemIdentityInfoReturn)(this.Invoke("GetUsers", new object[] {
                        conn,
                        additionalColumns,
                        tl})[0]));
        }
        /// <summary>
        /// GetGroups has the same arguments and result type as GetUsers and differs only in the
        /// operation name passed to Invoke, so a wrong string would silently return the other
        /// identity set.
        /// </summary>
        [SoapDocumentMethod()]
        public SystemIdentityInfoReturn GetGroups(ConnectionInfo conn, string additionalColumns, TraceLevel tl)
        {
            return ((SystemIdentityInfoReturn)(this.Invoke("GetGroups", new object[] {
                        conn,
                        additionalColumns,
                        tl})[0]));
        }
        /// <summary>
        /// GetGroupsUsers and GetGroupsGroups likewise differ only in the operation name; both send
        /// one groupId and get back a StringArrayReturn.
        /// </summary>
        [SoapDocumentMethod()]
        public StringArrayReturn GetGroupsUsers(ConnectionInfo conn, string groupId, TraceLevel tl)
        {
            return ((StringArrayReturn)(this.Invoke("GetGroupsUsers", new object[] {
                        conn,
                        groupId,
                        tl})[0]));
        }
        [SoapDocumentMethod()]
        public StringArrayReturn GetGroupsGroups(ConnectionInfo conn, string groupId, TraceLevel tl)
        {
            return ((StringArrayReturn)(this.Invoke("GetGroupsGroups", new object[] {
                        conn,
                        groupId,
                        tl})[0]));
        }
        [SoapDocumentMethod()]
        public ReturnInterface SecuritySyncComplete(ConnectionInfo conn, TraceLevel tl)
        {
            return ((ReturnInterface)(this.Invoke("SecuritySyncComplete", new object[] {
                        conn,
                        tl})[0]));
        }
        /// <summary>
        /// Sends one username and one userid with the whole items array, so a single request checks
        /// every item against that one identity.
        /// </summary>
        [SoapDocumentMethod()]
        public SecurityItemReturn CheckSecurity(ConnectionInfo conn, SecurityItem[] items, string username, string userid, TraceLevel tl)
        {
            return ((SecurityItemReturn)(this.Invoke("CheckSecurity", new object[] {
                        conn,
                        items,
                        username,
                        userid,
                        tl})[0]));
        }
        /// <summary>
        /// The troubleshooting and log operations take no ConnectionInfo or trace level. The bool
        /// result is unboxed from element 0, so the response must carry a boolean.
        /// </summary>
        [SoapDocumentMethod]
        public bool EnableTroubleshooting2()
        {
            return ((bool)(this.Invoke("EnableTroubleshooting2", new object[] { })[0]));
        }
        [SoapDocumentMethod]
        public bool DisableTroubleshooting2()
        {
            return ((bool)(this.Invoke("DisableTroubleshooting2", new object[] { })[0]));
        }
        /// <summary>
        /// startDate and endDate are sent as given, and the log content comes back as a raw byte
        /// array.
        /// </summary>
        [SoapDocumentMethod]
        public byte[] CollectConnectorLogs2(DateTime startDate, DateTime endDate)
        {
            return ((byte[])(this.Invoke("CollectConnectorLogs2", new object[] { startDate, endDate })[0]));
        }
        [SoapDocumentMethod]
        public StringArrayReturn GetServers(ConnectionInfo conn, TraceLevel tl)
        {
            return ((StringArrayReturn)(this.Invoke("GetServers", new object[] { conn, tl })[0]));
        }
    }
}
