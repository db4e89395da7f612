using System;
using System.Collections;
using System.Web.Services;
using System.Web.Services.Protocols;
using System.Xml.Serialization;

namespace DorbeRex.Search.Service.Interfaces.V4
{
    /// <summary>
    /// Base of a V4 connector web service. It answers the SOAP operations that the V4
    /// ConnectorProxy sends (action and element names are the IConnector member names) and hands
    /// each call to the virtual method of the same name, with the custom parameters as a Hashtable.
    /// GetInterfaceVersion tells ConnectorFactory to talk V4. A method a connector does not
    /// override answers with NotImplementedException, which reaches the caller as a SOAP fault, as
    /// does any other exception.
    /// </summary>
    public abstract class ConnectorBase : WebService
    {
        private const string Op = "DorbeRex.Search.Service.Interfaces.V4.IConnector.";
        private const string Action = "http://tempuri.org/" + Op;

        public virtual DiscoveryInfo Describe() => throw new NotImplementedException();
        public virtual WebServiceInfo GetWebServices() => throw new NotImplementedException();
        public virtual DataStoreInfoReturn GetAvailableDatastores(ConnectionInfo conn, Hashtable customparams, string filter1, string filter2, string filter3, string templateService, bool loadTemplates) => throw new NotImplementedException();
        public virtual DataStoreTypeReturn GetDatastoreTypes(ConnectionInfo conn, Hashtable customparams, DataStoreInfo datastore) => throw new NotImplementedException();
        public virtual FullCrawlFirstPageReturn FullCrawlFirstPage(CrawlRequestDetails crawlRequestDetails, CrawlRequestFilters crawlRequestFilters, CommonRequestParameters commonRequestParameters) => throw new NotImplementedException();
        public virtual CrawlReturn FullCrawlNextPage(CrawlRequestDetails crawlRequestDetails, CrawlRequestFilters crawlRequestFilters, CommonRequestParameters commonRequestParameters, SyncToken pageSyncToken) => throw new NotImplementedException();
        public virtual CrawlReturn IncrementalCrawlFirstPage(CrawlRequestDetails crawlRequestDetails, CrawlRequestFilters crawlRequestFilters, CommonRequestParameters commonRequestParameters, SyncToken deltaSyncToken) => throw new NotImplementedException();
        public virtual CrawlReturn IncrementalCrawlNextPage(CrawlRequestDetails crawlRequestDetails, CrawlRequestFilters crawlRequestFilters, CommonRequestParameters commonRequestParameters, SyncToken deltaSyncToken) => throw new NotImplementedException();
        public virtual CrawlReturn GetAdditionalChangesFirstPage(CrawlRequestDetails crawlRequestDetails, AdditionalChangesRequestFilters additionalChangesRequestFilters, CommonRequestParameters commonRequestParameters, SyncToken deltaSyncToken) => throw new NotImplementedException();
        public virtual CrawlReturn GetAdditionalChangesNextPage(CrawlRequestDetails crawlRequestDetails, AdditionalChangesRequestFilters additionalChangesRequestFilters, CommonRequestParameters commonRequestParameters, SyncToken pageSyncToken) => throw new NotImplementedException();
        public virtual ItemReturn ItemData(ItemDataRequestDetails itemDataRequestDetails, CommonRequestParameters commonRequestParameters, CrawlRequestFilters crawlRequestFilters) => throw new NotImplementedException();
        public virtual SystemIdentityInfoPageReturn GetUsers(ConnectionInfo conn, Hashtable customparams, SyncToken pageSyncToken) => throw new NotImplementedException();
        public virtual SystemIdentityInfoPageReturn GetGroups(ConnectionInfo conn, Hashtable customparams, SyncToken pageSyncToken) => throw new NotImplementedException();
        public virtual StringArrayReturn GetGroupsUsers(ConnectionInfo conn, Hashtable customparams, string groupId) => throw new NotImplementedException();
        public virtual StringArrayReturn GetGroupsGroups(ConnectionInfo conn, Hashtable customparams, string groupId) => throw new NotImplementedException();
        public virtual ReturnInterface SecuritySyncComplete(ConnectionInfo conn) => throw new NotImplementedException();
        public virtual SecurityItemReturn CheckSecurity(ConnectionInfo conn, Hashtable customparams, SecurityItem[] items, string adusername, string[] userids) => throw new NotImplementedException();

        [WebMethod]
        public int GetInterfaceVersion() => 4;

        [WebMethod, SoapDocumentMethod(Action + "Describe", RequestElementName = Op + "Describe", ResponseElementName = Op + "DescribeResponse")]
        [return: XmlElement(Op + "DescribeResult")]
        public DiscoveryInfo SoapDescribe() => Describe();

        [WebMethod, SoapDocumentMethod(Action + "GetWebServices", RequestElementName = Op + "GetWebServices", ResponseElementName = Op + "GetWebServicesResponse")]
        [return: XmlElement(Op + "GetWebServicesResult")]
        public WebServiceInfo SoapGetWebServices(CommonRequestParameters commonRequestParameters) => GetWebServices();

        [WebMethod, SoapDocumentMethod(Action + "GetAvailableDatastores", RequestElementName = Op + "GetAvailableDatastores", ResponseElementName = Op + "GetAvailableDatastoresResponse")]
        [return: XmlElement(Op + "GetAvailableDatastoresResult")]
        public DataStoreInfoReturn SoapGetAvailableDatastores(ConnectionInfo conn, CustomPair[] customparams, string filter1, string filter2, string filter3, string templateService, bool loadTemplates, CommonRequestParameters commonRequestParameters)
            => GetAvailableDatastores(conn, Utilities.HTFromParams(customparams), filter1, filter2, filter3, templateService, loadTemplates);

        [WebMethod, SoapDocumentMethod(Action + "GetDatastoreTypes", RequestElementName = Op + "GetDatastoreTypes", ResponseElementName = Op + "GetDatastoreTypesResponse")]
        [return: XmlElement(Op + "GetDatastoreTypesResult")]
        public DataStoreTypeReturn SoapGetDatastoreTypes(ConnectionInfo conn, CustomPair[] customparams, DataStoreInfo datastore, CommonRequestParameters commonRequestParameters)
            => GetDatastoreTypes(conn, Utilities.HTFromParams(customparams), datastore);

        [WebMethod, SoapDocumentMethod(Action + "FullCrawlFirstPage", RequestElementName = Op + "FullCrawlFirstPage", ResponseElementName = Op + "FullCrawlFirstPageResponse")]
        [return: XmlElement(Op + "FullCrawlFirstPageResult")]
        public FullCrawlFirstPageReturn SoapFullCrawlFirstPage(CrawlRequestDetails crawlRequestDetails, CrawlRequestFilters crawlRequestFilters, CommonRequestParameters commonRequestParameters)
            => FullCrawlFirstPage(crawlRequestDetails, crawlRequestFilters, commonRequestParameters);

        [WebMethod, SoapDocumentMethod(Action + "FullCrawlNextPage", RequestElementName = Op + "FullCrawlNextPage", ResponseElementName = Op + "FullCrawlNextPageResponse")]
        [return: XmlElement(Op + "FullCrawlNextPageResult")]
        public CrawlReturn SoapFullCrawlNextPage(CrawlRequestDetails crawlRequestDetails, CrawlRequestFilters crawlRequestFilters, CommonRequestParameters commonRequestParameters, SyncToken pageSyncToken)
            => FullCrawlNextPage(crawlRequestDetails, crawlRequestFilters, commonRequestParameters, pageSyncToken);

        [WebMethod, SoapDocumentMethod(Action + "IncrementalCrawlFirstPage", RequestElementName = Op + "IncrementalCrawlFirstPage", ResponseElementName = Op + "IncrementalCrawlFirstPageResponse")]
        [return: XmlElement(Op + "IncrementalCrawlFirstPageResult")]
        public CrawlReturn SoapIncrementalCrawlFirstPage(CrawlRequestDetails crawlRequestDetails, CrawlRequestFilters crawlRequestFilters, CommonRequestParameters commonRequestParameters, SyncToken deltaSyncToken)
            => IncrementalCrawlFirstPage(crawlRequestDetails, crawlRequestFilters, commonRequestParameters, deltaSyncToken);

        [WebMethod, SoapDocumentMethod(Action + "IncrementalCrawlNextPage", RequestElementName = Op + "IncrementalCrawlNextPage", ResponseElementName = Op + "IncrementalCrawlNextPageResponse")]
        [return: XmlElement(Op + "IncrementalCrawlNextPageResult")]
        public CrawlReturn SoapIncrementalCrawlNextPage(CrawlRequestDetails crawlRequestDetails, CrawlRequestFilters crawlRequestFilters, CommonRequestParameters commonRequestParameters, SyncToken deltaSyncToken)
            => IncrementalCrawlNextPage(crawlRequestDetails, crawlRequestFilters, commonRequestParameters, deltaSyncToken);

        [WebMethod, SoapDocumentMethod(Action + "GetAdditionalChangesFirstPage", RequestElementName = Op + "GetAdditionalChangesFirstPage", ResponseElementName = Op + "GetAdditionalChangesFirstPageResponse")]
        [return: XmlElement(Op + "GetAdditionalChangesFirstPageResult")]
        public CrawlReturn SoapGetAdditionalChangesFirstPage(CrawlRequestDetails crawlRequestDetails, AdditionalChangesRequestFilters additionalChangesRequestFilters, CommonRequestParameters commonRequestParameters, SyncToken deltaSyncToken)
            => GetAdditionalChangesFirstPage(crawlRequestDetails, additionalChangesRequestFilters, commonRequestParameters, deltaSyncToken);

        [WebMethod, SoapDocumentMethod(Action + "GetAdditionalChangesNextPage", RequestElementName = Op + "GetAdditionalChangesNextPage", ResponseElementName = Op + "GetAdditionalChangesNextPageResponse")]
        [return: XmlElement(Op + "GetAdditionalChangesNextPageResult")]
        public CrawlReturn SoapGetAdditionalChangesNextPage(CrawlRequestDetails crawlRequestDetails, AdditionalChangesRequestFilters additionalChangesRequestFilters, CommonRequestParameters commonRequestParameters, SyncToken pageSyncToken)
            => GetAdditionalChangesNextPage(crawlRequestDetails, additionalChangesRequestFilters, commonRequestParameters, pageSyncToken);

        [WebMethod, SoapDocumentMethod(Action + "ItemData", RequestElementName = Op + "ItemData", ResponseElementName = Op + "ItemDataResponse")]
        [return: XmlElement(Op + "ItemDataResult")]
        public ItemReturn SoapItemData(ItemDataRequestDetails itemDataRequestDetails, CommonRequestParameters commonRequestParameters, CrawlRequestFilters crawlRequestFilters)
            => ItemData(itemDataRequestDetails, commonRequestParameters, crawlRequestFilters);

        [WebMethod, SoapDocumentMethod(Action + "GetUsers", RequestElementName = Op + "GetUsers", ResponseElementName = Op + "GetUsersResponse")]
        [return: XmlElement(Op + "GetUsersResult")]
        public SystemIdentityInfoPageReturn SoapGetUsers(ConnectionInfo conn, CustomPair[] customparams, CommonRequestParameters commonRequestParameters, SyncToken pageSyncToken)
            => GetUsers(conn, Utilities.HTFromParams(customparams), pageSyncToken);

        [WebMethod, SoapDocumentMethod(Action + "GetGroups", RequestElementName = Op + "GetGroups", ResponseElementName = Op + "GetGroupsResponse")]
        [return: XmlElement(Op + "GetGroupsResult")]
        public SystemIdentityInfoPageReturn SoapGetGroups(ConnectionInfo conn, CustomPair[] customparams, CommonRequestParameters commonRequestParameters, SyncToken pageSyncToken)
            => GetGroups(conn, Utilities.HTFromParams(customparams), pageSyncToken);

        [WebMethod, SoapDocumentMethod(Action + "GetGroupsGroups", RequestElementName = Op + "GetGroupsGroups", ResponseElementName = Op + "GetGroupsGroupsResponse")]
        [return: XmlElement(Op + "GetGroupsGroupsResult")]
        public StringArrayReturn SoapGetGroupsGroups(ConnectionInfo conn, CustomPair[] customparams, string groupId, CommonRequestParameters commonRequestParameters)
            => GetGroupsGroups(conn, Utilities.HTFromParams(customparams), groupId);

        [WebMethod, SoapDocumentMethod(Action + "GetGroupsUsers", RequestElementName = Op + "GetGroupsUsers", ResponseElementName = Op + "GetGroupsUsersResponse")]
        [return: XmlElement(Op + "GetGroupsUsersResult")]
        public StringArrayReturn SoapGetGroupsUsers(ConnectionInfo conn, CustomPair[] customparams, string groupId, CommonRequestParameters commonRequestParameters)
            => GetGroupsUsers(conn, Utilities.HTFromParams(customparams), groupId);

        [WebMethod, SoapDocumentMethod(Action + "SecuritySyncComplete", RequestElementName = Op + "SecuritySyncComplete", ResponseElementName = Op + "SecuritySyncCompleteResponse")]
        [return: XmlElement(Op + "SecuritySyncCompleteResult")]
        public ReturnInterface SoapSecuritySyncComplete(ConnectionInfo conn, CommonRequestParameters commonRequestParameters) => SecuritySyncComplete(conn);

        [WebMethod, SoapDocumentMethod(Action + "CheckSecurity", RequestElementName = Op + "CheckSecurity", ResponseElementName = Op + "CheckSecurityResponse")]
        [return: XmlElement(Op + "CheckSecurityResult")]
        public SecurityItemReturn SoapCheckSecurity(ConnectionInfo conn, CustomPair[] customparams, SecurityItem[] items, string username, string[] userids, CommonRequestParameters commonRequestParameters)
            => CheckSecurity(conn, Utilities.HTFromParams(customparams), items, username, userids);
    }
}
