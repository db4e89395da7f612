/*
 * Calls a remote V3 SOAP data connector over HTTP, with one document-style method per operation.
 * Each method places its arguments in an object array in declared order and passes it, with the
 * operation name, to the inherited Invoke. It then casts element 0 of the result to the return
 * type. SyncToken arguments and results carry paging and change-tracking state, and this class
 * sends and receives them without reading them. Per-call logging detail travels inside
 * CommonRequestParameters rather than as a separate trace-level argument, and Url and Timeout are
 * the only state shared across calls.
 */
using System;
using System.ComponentModel;
using System.Web.Services;
using System.Web.Services.Protocols;
using System.Xml.Serialization;
namespace DorbeRex.Search.Service.Interfaces.V3
{
    /// <summary>
    /// DesignerCategory("code") makes the designer open this class as code. The WebServiceBinding
    /// namespace is the XML namespace used for every SOAP element sent, so it must match the
    /// service.
    /// </summary>
    [DesignerCategory("code")]
    [WebServiceBinding(Name = "DataConnector", Namespace = "http://tempuri.org/")]
    public class ConnectorProxy : SoapHttpClientProtocol, IConnector
    {
        /// <summary>
        /// Leaves Url unset, so it must be assigned before any operation is invoked.
        /// </summary>
        public ConnectorProxy() { }
        /// <summary>
        /// Timeout is in milliseconds and applies to each synchronous request.
        /// </summary>
        public ConnectorProxy(string endpointUrl, int timeOut)
        {
            this.Url = endpointUrl;
            this.Timeout = timeOut;
        }
        /// <summary>
        /// Uses the operation name Describe with no version suffix and no parameters.
        /// </summary>
        [SoapDocumentMethod]
        public DiscoveryInfo Describe()
        {
            return ((DiscoveryInfo)(this.Invoke("Describe", new object[] { })[0]));
        }
        /// <summary>
        /// Sends only CommonRequestParameters.
        /// </summary>
        [SoapDocumentMethod]
        public WebServiceInfo GetWebServices3(CommonRequestParameters commonRequestParameters)
        {
            return ((WebServiceInfo)(this.Invoke("GetWebServices3", new object[] { commonRequestParameters })[0]));
        }
        /// <summary>
        /// Sends eight arguments in signature order, with templateService and loadTemplates between
        /// filter3 and commonRequestParameters.
        /// </summary>
        [SoapDocumentMethod]
        public DataStoreInfoReturn GetAvailableDatastores3(ConnectionInfo conn, CustomPair[] customparams, string filter1, string filter2, string filter3, string templateService, bool loadTemplates, CommonRequestParameters commonRequestParameters)
        {
            return ((DataStoreInfoReturn)(this.Invoke("GetAvailableDatastores3", new object[] {
                        conn,
                        customparams,
                        filter1,
                        filter2,
                        filter3,
                        templateService,
                        loadTemplates,
                        commonRequestParameters })[0]));
        }
        [SoapDocumentMethod]
        public DataStoreTypeReturn GetDatastoreTypes3(ConnectionInfo conn, CustomPair[] customparams, DataStoreInfo datastore, CommonRequestParameters commonRequestParameters)
        {
            return ((DataStoreTypeReturn)(this.Invoke("GetDatastoreTypes3", new object[] {
                        conn,
                        customparams,
                        datastore,
                        commonRequestParameters })[0]));
        }
        /// <summary>
        /// Returns FullCrawlFirstPageReturn, which, unlike the other crawl results, also carries a
        /// token for the additional-changes operations.
        /// </summary>
        [SoapDocumentMethod]
        public FullCrawlFirstPageReturn FullCrawlFirstPage3(CrawlRequestDetails crawlRequestDetails, CrawlRequestFilters crawlRequestFilters, CommonRequestParameters commonRequestParameters)
        {
            return (FullCrawlFirstPageReturn)(this.Invoke("FullCrawlFirstPage3", new object[] { crawlRequestDetails, crawlRequestFilters, commonRequestParameters })[0]);
        }
        /// <summary>
        /// pageSyncToken is sent unchanged, so it should be the NextSyncToken from the previous
        /// page's result.
        /// </summary>
        [SoapDocumentMethod]
        public CrawlReturn3 FullCrawlNextPage3(CrawlRequestDetails crawlRequestDetails, CrawlRequestFilters crawlRequestFilters, CommonRequestParameters commonRequestParameters, SyncToken pageSyncToken)
        {
            return (CrawlReturn3)(this.Invoke("FullCrawlNextPage3", new object[] { crawlRequestDetails, crawlRequestFilters, commonRequestParameters, pageSyncToken })[0]);
        }
        /// <summary>
        /// The first incremental page is driven by deltaSyncToken rather than a page token.
        /// </summary>
        [SoapDocumentMethod]
        public CrawlReturn3 IncrementalCrawlFirstPage3(CrawlRequestDetails crawlRequestDetails, CrawlRequestFilters crawlRequestFilters, CommonRequestParameters commonRequestParameters, SyncToken deltaSyncToken)
        {
            return (CrawlReturn3)(this.Invoke("IncrementalCrawlFirstPage3", new object[] { crawlRequestDetails, crawlRequestFilters, commonRequestParameters, deltaSyncToken })[0]);
        }
        [SoapDocumentMethod]
        public CrawlReturn3 IncrementalCrawlNextPage3(CrawlRequestDetails crawlRequestDetails, CrawlRequestFilters crawlRequestFilters, CommonRequestParameters commonRequestParameters, SyncToken pageSyncToken)
        {
            return (CrawlReturn3)(this.Invoke("IncrementalCrawlNextPage3", new object[] { crawlRequestDetails, crawlRequestFilters, commonRequestParameters, pageSyncToken })[0]);
        }
        /// <summary>
        /// Takes AdditionalChangesRequestFilters in place of CrawlRequestFilters, with a delta
        /// token as the starting point.
        /// </summary>
        [SoapDocumentMethod]
        public CrawlReturn3 GetAdditionalChangesFirstPage3(CrawlRequestDetails crawlRequestDetails, AdditionalChangesRequestFilters additionalChangesRequestFilters, CommonRequestParameters commonRequestParameters, SyncToken deltaSyncToken)
        {
            return (CrawlReturn3)(this.Invoke("GetAdditionalChangesFirstPage3", new object[] { crawlRequestDetails, additionalChangesRequestFilters, commonRequestParameters, deltaSyncToken })[0]);
        }
        [SoapDocumentMethod]
        public CrawlReturn3 GetAdditionalChangesNextPage3(CrawlRequestDetails crawlRequestDetails, AdditionalChangesRequestFilters additionalChangesRequestFilters, CommonRequestParameters commonRequestParameters, SyncToken pageSyncToken)
        {
            return (CrawlReturn3)(this.Invoke("GetAdditionalChangesNextPage3", new object[] { crawlRequestDetails, additionalChangesRequestFilters, commonRequestParameters, pageSyncToken })[0]);
        }
        /// <summary>
        /// Sends eighteen arguments in signature order, ending with commonRequestParameters. The
        /// adjacent flags getmetadata, getsecurity and getfile must keep their positions, or each
        /// would be sent under another's name.
        /// </summary>
        [SoapDocumentMethod]
        public ItemReturn ItemData3(ConnectionInfo conn, CustomPair[] customparams, string id, string subid, string foldersubid, DataStoreInfo datastore, DataStoreTypeFilter typefilters,
            int maxFileSize, string[] allowedExtensions, DateTime lastUpdate, bool isIncremental, int crawlID, int contentID, string crawler, bool getmetadata,
            bool getsecurity, bool getfile, CommonRequestParameters commonRequestParameters)
        {
            return ((ItemReturn)(this.Invoke("ItemData3", new object[] {
                        conn,
                        customparams,
                        id,
                        subid,
                        foldersubid,
                        datastore,
                        typefilters,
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
                        commonRequestParameters })[0]));
        }
        [SoapDocumentMethod]
        public SystemIdentityInfoReturn GetUsers3(ConnectionInfo conn, CustomPair[] customparams, string additionalColumns, CommonRequestParameters commonRequestParameters)
        {
            return ((SystemIdentityInfoReturn)(this.Invoke("GetUsers3", new object[] {
                        conn,
                        customparams,
                        additionalColumns,
                        commonRequestParameters })[0]));
        }
        /// <summary>
        /// Same shape as GetUsers3; only the operation name passed to Invoke differs.
        /// </summary>
        [SoapDocumentMethod]
        public SystemIdentityInfoReturn GetGroups3(ConnectionInfo conn, CustomPair[] customparams, string additionalColumns, CommonRequestParameters commonRequestParameters)
        {
            return ((SystemIdentityInfoReturn)(this.Invoke("GetGroups3", new object[] {
                        conn,
                        customparams,
                        additionalColumns,
                        commonRequestParameters })[0]));
        }
        [SoapDocumentMethod]
        public StringArrayReturn GetGroupsUsers3(ConnectionInfo conn, CustomPair[] customparams, string groupId, CommonRequestParameters commonRequestParameters)
        {
            return ((StringArrayReturn)(this.Invoke("GetGroupsUsers3", new object[] {
                        conn,
                        customparams,
                        groupId,
                        commonRequestParameters })[0]));
        }
        /// <summary>
        /// Same shape as GetGroupsUsers3; only the operation name passed to Invoke differs.
        /// </summary>
        [SoapDocumentMethod]
        public StringArrayReturn GetGroupsGroups3(ConnectionInfo conn, CustomPair[] customparams, string groupId, CommonRequestParameters commonRequestParameters)
        {
            return ((StringArrayReturn)(this.Invoke("GetGroupsGroups3", new object[] {
                        conn,
                        customparams,
                        groupId,
                        commonRequestParameters })[0]));
        }
        /// <summary>
        /// Returns the base ReturnInterface type rather than a more specific result.
        /// </summary>
        [SoapDocumentMethod]
        public ReturnInterface SecuritySyncComplete3(ConnectionInfo conn, CommonRequestParameters commonRequestParameters)
        {
            return ((ReturnInterface)(this.Invoke("SecuritySyncComplete3", new object[] {
                        conn,
                        commonRequestParameters})[0]));
        }
        /// <summary>
        /// userids is an array, so one request can name several ids for a single username.
        /// </summary>
        [SoapDocumentMethod]
        public SecurityItemReturn CheckSecurity3(ConnectionInfo conn, CustomPair[] customparams, SecurityItem[] items, string username, string[] userids, CommonRequestParameters commonRequestParameters)
        {
            return ((SecurityItemReturn)(this.Invoke("CheckSecurity3", new object[] {
                        conn,
                        customparams,
                        items,
                        username,
                        userids,
                        commonRequestParameters })[0]));
        }
        /// <summary>
        /// These operations take no parameters, and the bool is unboxed from element 0 of the
        /// response.
        /// </summary>
        [SoapDocumentMethod]
        public bool EnableTroubleshooting3()
        {
            return ((bool)(this.Invoke("EnableTroubleshooting3", new object[] { })[0]));
        }
        [SoapDocumentMethod]
        public bool DisableTroubleshooting3()
        {
            return ((bool)(this.Invoke("DisableTroubleshooting3", new object[] { })[0]));
        }
        /// <summary>
        /// The dates are sent as given, and the logs come back as raw bytes.
        /// </summary>
        [SoapDocumentMethod]
        public byte[] CollectConnectorLogs3(DateTime startDate, DateTime endDate)
        {
            return ((byte[])(this.Invoke("CollectConnectorLogs3", new object[] { startDate, endDate })[0]));
        }
    }
}
