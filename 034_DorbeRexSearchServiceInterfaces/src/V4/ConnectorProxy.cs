/*
 * Calls a remote connector service over SOAP. ConnectorProxy inherits SoapHttpClientProtocol and
 * implements IConnector. Each method packs its arguments into an object array, passes that array
 * with its own name to Invoke, and casts the first element of the returned array to the declared
 * result type. The attributes on each method supply the SOAP action and the request, response and
 * result element names, all built from the fully qualified IConnector method name, which the
 * service has to match. Url must be set, through the two-argument constructor or the property,
 * before any call.
 */
using System;
using System.Web.Services;
using System.Web.Services.Protocols;
using System.ComponentModel;
using System.Xml.Serialization;
using System.Threading;

namespace DorbeRex.Search.Service.Interfaces.V4
{
    /// <summary>
    /// DesignerCategory "code" makes design-time tools open the class as plain code, and the
    /// binding attribute names the SOAP binding and the XML namespace that the method attributes
    /// below refer to.
    /// </summary>
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Web.Services.WebServiceBindingAttribute(Name = "DataConnector", Namespace = "http://tempuri.org/")]
    public class ConnectorProxy : System.Web.Services.Protocols.SoapHttpClientProtocol, IConnector
    {
        /// <summary>
        /// Leaves Url unset, so a caller must assign Url before calling any method.
        /// </summary>
        public ConnectorProxy() { }

        /// <summary>
        /// timeOut is the per-call timeout in milliseconds, as SoapHttpClientProtocol measures it;
        /// for example 30000 allows thirty seconds for each synchronous request.
        /// </summary>
        public ConnectorProxy(string endpointUrl, int timeOut)
        {
            this.Url = endpointUrl;
            this.Timeout = timeOut;
        }

        /// <summary>
        /// Sends an empty argument array, since the operation takes no parameters, and returns the
        /// DiscoveryInfo from the reply.
        /// </summary>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://tempuri.org/DorbeRex.Search.Service.Interfaces.V4.IConnector.Describe", RequestElementName = "DorbeRex.Search.Service.Interfaces.V4.IConnector.Describe", ResponseElementName = "DorbeRex.Search.Service.Interfaces.V4.IConnector.DescribeResponse")]
        [return: System.Xml.Serialization.XmlElementAttribute("DorbeRex.Search.Service.Interfaces.V4.IConnector.DescribeResult")]
        public DiscoveryInfo Describe()
        {
            // Invoke returns the reply values as an object array whose element 0 is the return
            // value; an error reply from the service surfaces as an exception from Invoke instead
            // of a result.
            return ((DiscoveryInfo)(this.Invoke("Describe", new object[0])[0]));
        }

        /// <summary>
        /// Passes only the common request parameters and returns the reply as a WebServiceInfo.
        /// </summary>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://tempuri.org/DorbeRex.Search.Service.Interfaces.V4.IConnector.GetWebServices", RequestElementName = "DorbeRex.Search.Service.Interfaces.V4.IConnector.GetWebServices", ResponseElementName = "DorbeRex.Search.Service.Interfaces.V4.IConnector.GetWebServicesResponse")]
        [return: System.Xml.Serialization.XmlElementAttribute("DorbeRex.Search.Service.Interfaces.V4.IConnector.GetWebServicesResult")]
        public WebServiceInfo GetWebServices(CommonRequestParameters commonRequestParameters)
        {
            return ((WebServiceInfo)(this.Invoke("GetWebServices", new object[] {
                        commonRequestParameters})[0]));
        }

        /// <summary>
        /// Sends the connection, custom pairs, three filter strings, a template service name, the
        /// template flag and the common parameters; the array order follows the method's parameter
        /// order, which Invoke uses to place each value in the request message.
        /// </summary>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://tempuri.org/DorbeRex.Search.Service.Interfaces.V4.IConnector.GetAvailableDatastores", RequestElementName = "DorbeRex.Search.Service.Interfaces.V4.IConnector.GetAvailableDatastores", ResponseElementName = "DorbeRex.Search.Service.Interfaces.V4.IConnector.GetAvailableDatastoresResponse")]
        [return: System.Xml.Serialization.XmlElementAttribute("DorbeRex.Search.Service.Interfaces.V4.IConnector.GetAvailableDatastoresResult")]
        public DataStoreInfoReturn GetAvailableDatastores(ConnectionInfo conn, CustomPair[] customparams, string filter1, string filter2, string filter3, string templateService, bool loadTemplates, CommonRequestParameters commonRequestParameters)
        {
            return ((DataStoreInfoReturn)(this.Invoke("GetAvailableDatastores", new object[] {
                        conn,
                        customparams,
                        filter1,
                        filter2,
                        filter3,
                        templateService,
                        loadTemplates,
                        commonRequestParameters})[0]));
        }

        /// <summary>
        /// Sends the connection, custom pairs, one DataStoreInfo and the common parameters, and
        /// casts the reply to DataStoreTypeReturn.
        /// </summary>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://tempuri.org/DorbeRex.Search.Service.Interfaces.V4.IConnector.GetDatastoreTypes", RequestElementName = "DorbeRex.Search.Service.Interfaces.V4.IConnector.GetDatastoreTypes", ResponseElementName = "DorbeRex.Search.Service.Interfaces.V4.IConnector.GetDatastoreTypesResponse")]
        [return: System.Xml.Serialization.XmlElementAttribute("DorbeRex.Search.Service.Interfaces.V4.IConnector.GetDatastoreTypesResult")]
        public DataStoreTypeReturn GetDatastoreTypes(ConnectionInfo conn, CustomPair[] customparams, DataStoreInfo datastore, CommonRequestParameters commonRequestParameters, CancellationToken cancellationToken)
        {
            return ((DataStoreTypeReturn)(this.Invoke("GetDatastoreTypes", new object[] {
                        conn,
                        customparams,
                        datastore,
                        commonRequestParameters})[0]));
        }

        /// <summary>
        /// Sends crawl details, filters and common parameters with no sync token; its reply type,
        /// FullCrawlFirstPageReturn, differs from the CrawlReturn that the next-page call returns.
        /// </summary>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://tempuri.org/DorbeRex.Search.Service.Interfaces.V4.IConnector.FullCrawlFirstPage", RequestElementName = "DorbeRex.Search.Service.Interfaces.V4.IConnector.FullCrawlFirstPage", ResponseElementName = "DorbeRex.Search.Service.Interfaces.V4.IConnector.FullCrawlFirstPageResponse")]
        [return: System.Xml.Serialization.XmlElementAttribute("DorbeRex.Search.Service.Interfaces.V4.IConnector.FullCrawlFirstPageResult")]
        public FullCrawlFirstPageReturn FullCrawlFirstPage(CrawlRequestDetails crawlRequestDetails, CrawlRequestFilters crawlRequestFilters, CommonRequestParameters commonRequestParameters, CancellationToken cancellationToken)
        {
            return ((FullCrawlFirstPageReturn)(this.Invoke("FullCrawlFirstPage", new object[] {
                        crawlRequestDetails,
                        crawlRequestFilters,
                        commonRequestParameters})[0]));
        }

        /// <summary>
        /// Sends the same three arguments as the first-page call plus pageSyncToken in the last
        /// position; the caller supplies that token on each call.
        /// </summary>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://tempuri.org/DorbeRex.Search.Service.Interfaces.V4.IConnector.FullCrawlNextPage", RequestElementName = "DorbeRex.Search.Service.Interfaces.V4.IConnector.FullCrawlNextPage", ResponseElementName = "DorbeRex.Search.Service.Interfaces.V4.IConnector.FullCrawlNextPageResponse")]
        [return: System.Xml.Serialization.XmlElementAttribute("DorbeRex.Search.Service.Interfaces.V4.IConnector.FullCrawlNextPageResult")]
        public CrawlReturn FullCrawlNextPage(CrawlRequestDetails crawlRequestDetails, CrawlRequestFilters crawlRequestFilters, CommonRequestParameters commonRequestParameters, SyncToken pageSyncToken, CancellationToken cancellationToken)
        {
            return ((CrawlReturn)(this.Invoke("FullCrawlNextPage", new object[] {
                        crawlRequestDetails,
                        crawlRequestFilters,
                        commonRequestParameters,
                        pageSyncToken})[0]));
        }

        /// <summary>
        /// Sends details, filters and common parameters together with a delta token, unlike the
        /// full-crawl first page, which takes none.
        /// </summary>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://tempuri.org/DorbeRex.Search.Service.Interfaces.V4.IConnector.IncrementalCrawlFirstPage", RequestElementName = "DorbeRex.Search.Service.Interfaces.V4.IConnector.IncrementalCrawlFirstPage", ResponseElementName = "DorbeRex.Search.Service.Interfaces.V4.IConnector.IncrementalCrawlFirstPageResponse")]
        [return: System.Xml.Serialization.XmlElementAttribute("DorbeRex.Search.Service.Interfaces.V4.IConnector.IncrementalCrawlFirstPageResult")]
        public CrawlReturn IncrementalCrawlFirstPage(CrawlRequestDetails crawlRequestDetails, CrawlRequestFilters crawlRequestFilters, CommonRequestParameters commonRequestParameters, SyncToken deltaSyncToken, CancellationToken cancellationToken)
        {
            return ((CrawlReturn)(this.Invoke("IncrementalCrawlFirstPage", new object[] {
                        crawlRequestDetails,
                        crawlRequestFilters,
                        commonRequestParameters,
                        deltaSyncToken})[0]));
        }

        /// <summary>
        /// Same argument list and order as the incremental first page, with the token still passed
        /// as deltaSyncToken rather than pageSyncToken.
        /// </summary>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://tempuri.org/DorbeRex.Search.Service.Interfaces.V4.IConnector.IncrementalCrawlNextPage", RequestElementName = "DorbeRex.Search.Service.Interfaces.V4.IConnector.IncrementalCrawlNextPage", ResponseElementName = "DorbeRex.Search.Service.Interfaces.V4.IConnector.IncrementalCrawlNextPageResponse")]
        [return: System.Xml.Serialization.XmlElementAttribute("DorbeRex.Search.Service.Interfaces.V4.IConnector.IncrementalCrawlNextPageResult")]
        public CrawlReturn IncrementalCrawlNextPage(CrawlRequestDetails crawlRequestDetails, CrawlRequestFilters crawlRequestFilters, CommonRequestParameters commonRequestParameters, SyncToken deltaSyncToken, CancellationToken cancellationToken)
        {
            return ((CrawlReturn)(this.Invoke("IncrementalCrawlNextPage", new object[] {
                        crawlRequestDetails,
                        crawlRequestFilters,
                        commonRequestParameters,
                        deltaSyncToken})[0]));
        }

        /// <summary>
        /// Takes AdditionalChangesRequestFilters in place of CrawlRequestFilters, sends a delta
        /// token last, and returns a CrawlReturn.
        /// </summary>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://tempuri.org/DorbeRex.Search.Service.Interfaces.V4.IConnector.GetAdditionalChangesFirstPage", RequestElementName = "DorbeRex.Search.Service.Interfaces.V4.IConnector.GetAdditionalChangesFirstPage", ResponseElementName = "DorbeRex.Search.Service.Interfaces.V4.IConnector.GetAdditionalChangesFirstPageResponse")]
        [return: System.Xml.Serialization.XmlElementAttribute("DorbeRex.Search.Service.Interfaces.V4.IConnector.GetAdditionalChangesFirstPageResult")]
        public CrawlReturn GetAdditionalChangesFirstPage(CrawlRequestDetails crawlRequestDetails, AdditionalChangesRequestFilters additionalChangesRequestFilters, CommonRequestParameters commonRequestParameters, SyncToken deltaSyncToken, CancellationToken cancellationToken)
        {
            return ((CrawlReturn)(this.Invoke("GetAdditionalChangesFirstPage", new object[] {
                        crawlRequestDetails,
                        additionalChangesRequestFilters,
                        commonRequestParameters,
                        deltaSyncToken})[0]));
        }

        /// <summary>
        /// Mirrors the additional-changes first page but sends a pageSyncToken in the last
        /// position.
        /// </summary>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://tempuri.org/DorbeRex.Search.Service.Interfaces.V4.IConnector.GetAdditionalChangesNextPage", RequestElementName = "DorbeRex.Search.Service.Interfaces.V4.IConnector.GetAdditionalChangesNextPage", ResponseElementName = "DorbeRex.Search.Service.Interfaces.V4.IConnector.GetAdditionalChangesNextPageResponse")]
        [return: System.Xml.Serialization.XmlElementAttribute("DorbeRex.Search.Service.Interfaces.V4.IConnector.GetAdditionalChangesNextPageResult")]
        public CrawlReturn GetAdditionalChangesNextPage(CrawlRequestDetails crawlRequestDetails, AdditionalChangesRequestFilters additionalChangesRequestFilters, CommonRequestParameters commonRequestParameters, SyncToken pageSyncToken, CancellationToken cancellationToken)
        {
            return ((CrawlReturn)(this.Invoke("GetAdditionalChangesNextPage", new object[] {
                        crawlRequestDetails,
                        additionalChangesRequestFilters,
                        commonRequestParameters,
                        pageSyncToken})[0]));
        }

        /// <summary>
        /// The argument order here is details, then common parameters, then filters, which differs
        /// from the crawl calls, where filters come second; the reply is an ItemReturn.
        /// </summary>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://tempuri.org/DorbeRex.Search.Service.Interfaces.V4.IConnector.ItemData", RequestElementName = "DorbeRex.Search.Service.Interfaces.V4.IConnector.ItemData", ResponseElementName = "DorbeRex.Search.Service.Interfaces.V4.IConnector.ItemDataResponse")]
        [return: System.Xml.Serialization.XmlElementAttribute("DorbeRex.Search.Service.Interfaces.V4.IConnector.ItemDataResult")]
        public ItemReturn ItemData(ItemDataRequestDetails itemDataRequestDetails, CommonRequestParameters commonRequestParameters, CrawlRequestFilters crawlRequestFilters)
        {
            return ((ItemReturn)(this.Invoke("ItemData", new object[] {
                        itemDataRequestDetails,
                        commonRequestParameters,
                        crawlRequestFilters})[0]));
        }

        /// <summary>
        /// Sends the connection, custom pairs and common parameters, then a pageSyncToken, and
        /// returns one SystemIdentityInfoPageReturn per call.
        /// </summary>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://tempuri.org/DorbeRex.Search.Service.Interfaces.V4.IConnector.GetUsers", RequestElementName = "DorbeRex.Search.Service.Interfaces.V4.IConnector.GetUsers", ResponseElementName = "DorbeRex.Search.Service.Interfaces.V4.IConnector.GetUsersResponse")]
        [return: System.Xml.Serialization.XmlElementAttribute("DorbeRex.Search.Service.Interfaces.V4.IConnector.GetUsersResult")]
        public SystemIdentityInfoPageReturn GetUsers(ConnectionInfo conn, CustomPair[] customparams, CommonRequestParameters commonRequestParameters, SyncToken pageSyncToken, CancellationToken cancellationToken)
        {
            return ((SystemIdentityInfoPageReturn)(this.Invoke("GetUsers", new object[] {
                        conn,
                        customparams,
                        commonRequestParameters,
                        pageSyncToken})[0]));
        }

        /// <summary>
        /// Same arguments and reply type as GetUsers; only the operation name and SOAP action
        /// differ.
        /// </summary>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://tempuri.org/DorbeRex.Search.Service.Interfaces.V4.IConnector.GetGroups", RequestElementName = "DorbeRex.Search.Service.Interfaces.V4.IConnector.GetGroups", ResponseElementName = "DorbeRex.Search.Service.Interfaces.V4.IConnector.GetGroupsResponse")]
        [return: System.Xml.Serialization.XmlElementAttribute("DorbeRex.Search.Service.Interfaces.V4.IConnector.GetGroupsResult")]
        public SystemIdentityInfoPageReturn GetGroups(ConnectionInfo conn, CustomPair[] customparams, CommonRequestParameters commonRequestParameters, SyncToken pageSyncToken, CancellationToken cancellationToken)
        {
            return ((SystemIdentityInfoPageReturn)(this.Invoke("GetGroups", new object[] {
                        conn,
                        customparams,
                        commonRequestParameters,
                        pageSyncToken})[0]));
        }

        /// <summary>
        /// Sends a group id between the custom pairs and the common parameters and returns a
        /// StringArrayReturn; no page token is involved, so one call yields the whole reply.
        /// </summary>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://tempuri.org/DorbeRex.Search.Service.Interfaces.V4.IConnector.GetGroupsUsers", RequestElementName = "DorbeRex.Search.Service.Interfaces.V4.IConnector.GetGroupsUsers", ResponseElementName = "DorbeRex.Search.Service.Interfaces.V4.IConnector.GetGroupsUsersResponse")]
        [return: System.Xml.Serialization.XmlElementAttribute("DorbeRex.Search.Service.Interfaces.V4.IConnector.GetGroupsUsersResult")]
        public StringArrayReturn GetGroupsUsers(ConnectionInfo conn, CustomPair[] customparams, string groupId, CommonRequestParameters commonRequestParameters, CancellationToken cancellationToken)
        {
            return ((StringArrayReturn)(this.Invoke("GetGroupsUsers", new object[] {
                        conn,
                        customparams,
                        groupId,
                        commonRequestParameters})[0]));
        }

        /// <summary>
        /// Same argument shape and reply type as GetGroupsUsers, under its own operation name.
        /// </summary>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://tempuri.org/DorbeRex.Search.Service.Interfaces.V4.IConnector.GetGroupsGroups", RequestElementName = "DorbeRex.Search.Service.Interfaces.V4.IConnector.GetGroupsGroups", ResponseElementName = "DorbeRex.Search.Service.Interfaces.V4.IConnector.GetGroupsGroupsResponse")]
        [return: System.Xml.Serialization.XmlElementAttribute("DorbeRex.Search.Service.Interfaces.V4.IConnector.GetGroupsGroupsResult")]
        public StringArrayReturn GetGroupsGroups(ConnectionInfo conn, CustomPair[] customparams, string groupId, CommonRequestParameters commonRequestParameters, CancellationToken cancellationToken)
        {
            return ((StringArrayReturn)(this.Invoke("GetGroupsGroups", new object[] {
                        conn,
                        customparams,
                        groupId,
                        commonRequestParameters})[0]));
        }

        /// <summary>
        /// Sends only the connection and the common parameters and returns a plain ReturnInterface.
        /// </summary>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://tempuri.org/DorbeRex.Search.Service.Interfaces.V4.IConnector.SecuritySyncComplete", RequestElementName = "DorbeRex.Search.Service.Interfaces.V4.IConnector.SecuritySyncComplete", ResponseElementName = "DorbeRex.Search.Service.Interfaces.V4.IConnector.SecuritySyncCompleteResponse")]
        [return: System.Xml.Serialization.XmlElementAttribute("DorbeRex.Search.Service.Interfaces.V4.IConnector.SecuritySyncCompleteResult")]
        public ReturnInterface SecuritySyncComplete(ConnectionInfo conn, CommonRequestParameters commonRequestParameters)
        {
            return ((ReturnInterface)(this.Invoke("SecuritySyncComplete", new object[] {
                        conn,
                        commonRequestParameters})[0]));
        }

        /// <summary>
        /// Sends the security items together with a user name and an array of user ids after the
        /// connection and custom pairs, then the common parameters, and casts the reply to
        /// SecurityItemReturn.
        /// </summary>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://tempuri.org/DorbeRex.Search.Service.Interfaces.V4.IConnector.CheckSecurity", RequestElementName = "DorbeRex.Search.Service.Interfaces.V4.IConnector.CheckSecurity", ResponseElementName = "DorbeRex.Search.Service.Interfaces.V4.IConnector.CheckSecurityResponse")]
        [return: System.Xml.Serialization.XmlElementAttribute("DorbeRex.Search.Service.Interfaces.V4.IConnector.CheckSecurityResult")]
        public SecurityItemReturn CheckSecurity(ConnectionInfo conn, CustomPair[] customparams, SecurityItem[] items, string username, string[] userids, CommonRequestParameters commonRequestParameters)
        {
            return ((SecurityItemReturn)(this.Invoke("CheckSecurity", new object[] {
                        conn,
                        customparams,
                        items,
                        username,
                        userids,
                        commonRequestParameters})[0]));
        }

        /// <summary>
        /// Takes no arguments, not even the common request parameters, and unboxes the reply to
        /// bool.
        /// </summary>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://tempuri.org/DorbeRex.Search.Service.Interfaces.V4.IConnector.EnableTroubleshooting", RequestElementName = "DorbeRex.Search.Service.Interfaces.V4.IConnector.EnableTroubleshooting", ResponseElementName = "DorbeRex.Search.Service.Interfaces.V4.IConnector.EnableTroubleshootingResponse")]
        [return: System.Xml.Serialization.XmlElementAttribute("DorbeRex.Search.Service.Interfaces.V4.IConnector.EnableTroubleshootingResult")]
        public bool EnableTroubleshooting()
        {
            return ((bool)(this.Invoke("EnableTroubleshooting", new object[0])[0]));
        }

        /// <summary>
        /// Uses the same empty argument list and bool reply as EnableTroubleshooting.
        /// </summary>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://tempuri.org/DorbeRex.Search.Service.Interfaces.V4.IConnector.DisableTroubleshooting", RequestElementName = "DorbeRex.Search.Service.Interfaces.V4.IConnector.DisableTroubleshooting", ResponseElementName = "DorbeRex.Search.Service.Interfaces.V4.IConnector.DisableTroubleshootingResponse")]
        [return: System.Xml.Serialization.XmlElementAttribute("DorbeRex.Search.Service.Interfaces.V4.IConnector.DisableTroubleshootingResult")]
        public bool DisableTroubleshooting()
        {
            return ((bool)(this.Invoke("DisableTroubleshooting", new object[0])[0]));
        }

        /// <summary>
        /// Sends the start and end dates of the period and returns the bytes of the reply; XML
        /// serialization carries a byte array as base64 text in the SOAP body.
        /// </summary>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://tempuri.org/DorbeRex.Search.Service.Interfaces.V4.IConnector.CollectConnectorLogs", RequestElementName = "DorbeRex.Search.Service.Interfaces.V4.IConnector.CollectConnectorLogs", ResponseElementName = "DorbeRex.Search.Service.Interfaces.V4.IConnector.CollectConnectorLogsResponse")]
        [return: System.Xml.Serialization.XmlElementAttribute("DorbeRex.Search.Service.Interfaces.V4.IConnector.CollectConnectorLogsResult")]
        public byte[] CollectConnectorLogs(System.DateTime startDate, System.DateTime endDate)
        {
            return ((byte[])(this.Invoke("CollectConnectorLogs", new object[] {
                        startDate,
                        endDate})[0]));
        }
    }
}
