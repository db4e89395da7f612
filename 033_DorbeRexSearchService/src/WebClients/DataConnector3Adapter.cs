/*
 * Adapts the service's connector-client contracts to the version 3 connector proxy. Each method
 * opens a new proxy through CommonServiceMethods.GetConnection, forwards its arguments to the
 * matching proxy call whose name ends in 3, and returns that result unchanged. Two timeouts are
 * read once at construction and shared by every call. Crawl paging, item fetch, logs,
 * troubleshooting and discovery use the general timeout, while security, datastore and identity
 * queries use the jobs timeout. Most proxies are built from a ConnectionItem plus additional
 * connection fields; Describe and GetWebServices build theirs from a URL and credentials instead.
 */
using DorbeRex.Search.DataAccess;
using DorbeRex.Search.Service.Interfaces;
using DorbeRex.Search.Service.Interfaces.Contracts;
using DataConnector3 = DorbeRex.Search.Service.Interfaces.V3.ConnectorProxy;
using System;
using System.Linq;
using System.Net;

namespace DorbeRex.Search.Service.WebClients
{
    /// <summary>
    /// Implements both the crawling client and the discovery client contracts, so one instance can
    /// serve either role.
    /// </summary>
    internal class DataConnector3Adapter : IConnectorClient, IConnectorDiscoveryClient
    {
        /// <summary>
        /// Timeout handed to GetConnection for crawl paging, ItemData, CollectConnectorLogs,
        /// troubleshooting toggles, Describe and GetWebServices.
        /// </summary>
        readonly int _connectorServiceTimeout;
        /// <summary>
        /// Timeout for CheckSecurity, datastore listing and typing, user and group queries, and
        /// SecuritySyncComplete. Unlike the general timeout, the constructor argument cannot
        /// override it.
        /// </summary>
        readonly int _connectorServiceJobsTimeout;

        /// <summary>
        /// A non-null timeout replaces only the general timeout. For example, new
        /// DataConnector3Adapter(30) uses 30 for crawl calls, while the jobs timeout still comes
        /// from CommonServiceMethods; passing null takes both from there.
        /// </summary>
        public DataConnector3Adapter(int? timeout = null)
        {
            _connectorServiceTimeout = timeout ?? CommonServiceMethods.GetConnectorServiceTimeout();
            _connectorServiceJobsTimeout = CommonServiceMethods.GetConnectorServiceJobsTimeout();
        }

        /// <summary>
        /// Starts a full crawl. Unlike the other crawl methods it takes no SyncToken and returns
        /// FullCrawlFirstPageReturn rather than CrawlReturn3.
        /// </summary>
        public FullCrawlFirstPageReturn FullCrawlFirstPage(CrawlRequestDetails crawlRequestDetails, CrawlRequestFilters crawlRequestFilters, CommonRequestParameters commonRequestParameters, ConnectionItem connectionItem, ServiceAdditionalConnectionFields additionalFields)
        {
            // A proxy is built on every call and nothing is kept between calls, so each request
            // uses exactly the connection item and fields passed in.
            var client = CommonServiceMethods.GetConnection<DataConnector3, ConnectionItem>(connectionItem, additionalFields, _connectorServiceTimeout);
            return client.FullCrawlFirstPage3(crawlRequestDetails, crawlRequestFilters, commonRequestParameters);
        }

        /// <summary>
        /// Continues a full crawl from the page SyncToken supplied by the caller.
        /// </summary>
        public CrawlReturn3 FullCrawlNextPage(CrawlRequestDetails crawlRequestDetails, CrawlRequestFilters crawlRequestFilters, CommonRequestParameters commonRequestParameters, SyncToken pageSyncToken, ConnectionItem connectionItem, ServiceAdditionalConnectionFields additionalFields)
        {
            var client = CommonServiceMethods.GetConnection<DataConnector3, ConnectionItem>(connectionItem, additionalFields, _connectorServiceTimeout);
            return client.FullCrawlNextPage3(crawlRequestDetails, crawlRequestFilters, commonRequestParameters, pageSyncToken);
        }

        /// <summary>
        /// Begins an incremental crawl from a delta SyncToken; later pages go through
        /// IncrementalCrawlNextPage with a page SyncToken instead.
        /// </summary>
        public CrawlReturn3 IncrementalCrawlFirstPage(CrawlRequestDetails crawlRequestDetails, CrawlRequestFilters crawlRequestFilters, CommonRequestParameters commonRequestParameters, SyncToken deltaSyncToken, ConnectionItem connectionItem, ServiceAdditionalConnectionFields additionalFields)
        {
            var client = CommonServiceMethods.GetConnection<DataConnector3, ConnectionItem>(connectionItem, additionalFields, _connectorServiceTimeout);
            return client.IncrementalCrawlFirstPage3(crawlRequestDetails, crawlRequestFilters, commonRequestParameters, deltaSyncToken);
        }

        public CrawlReturn3 IncrementalCrawlNextPage(CrawlRequestDetails crawlRequestDetails, CrawlRequestFilters crawlRequestFilters, CommonRequestParameters commonRequestParameters, SyncToken pageSyncToken, ConnectionItem connectionItem, ServiceAdditionalConnectionFields additionalFields)
        {
            var client = CommonServiceMethods.GetConnection<DataConnector3, ConnectionItem>(connectionItem, additionalFields, _connectorServiceTimeout);
            return client.IncrementalCrawlNextPage3(crawlRequestDetails, crawlRequestFilters, commonRequestParameters, pageSyncToken);
        }

        /// <summary>
        /// Follows the same first-page and next-page pairing as the crawls, but the filters are
        /// AdditionalChangesRequestFilters rather than CrawlRequestFilters.
        /// </summary>
        public CrawlReturn3 GetAdditionalChangesFirstPage(CrawlRequestDetails crawlRequestDetails, AdditionalChangesRequestFilters additionalChangesRequestFilters, CommonRequestParameters commonRequestParameters, SyncToken deltaSyncToken, ConnectionItem connectionItem, ServiceAdditionalConnectionFields additionalFields)
        {
            var client = CommonServiceMethods.GetConnection<DataConnector3, ConnectionItem>(connectionItem, additionalFields, _connectorServiceTimeout);
            return client.GetAdditionalChangesFirstPage3(crawlRequestDetails, additionalChangesRequestFilters, commonRequestParameters, deltaSyncToken);
        }

        public CrawlReturn3 GetAdditionalChangesNextPage(CrawlRequestDetails crawlRequestDetails, AdditionalChangesRequestFilters additionalChangesRequestFilters, CommonRequestParameters commonRequestParameters, SyncToken pageSyncToken, ConnectionItem connectionItem, ServiceAdditionalConnectionFields additionalFields)
        {
            var client = CommonServiceMethods.GetConnection<DataConnector3, ConnectionItem>(connectionItem, additionalFields, _connectorServiceTimeout);
            return client.GetAdditionalChangesNextPage3(crawlRequestDetails, additionalChangesRequestFilters, commonRequestParameters, pageSyncToken);
        }

        /// <summary>
        /// Asks the connector to evaluate the given security items for a user name and set of user
        /// ids, under the jobs timeout.
        /// </summary>
        public SecurityItemReturn CheckSecurity(ConnectionInfo connInfo, CustomPair[] customPair, SecurityItem[] securityItem, string username, string[] userids, CommonRequestParameters commonRequestParameters, DiscoveryInfo discInfo, ConnectionItem connectionItem, ServiceAdditionalConnectionFields additionalFields)
        {
            var client = CommonServiceMethods.GetConnection<DataConnector3, ConnectionItem>(connectionItem, additionalFields, _connectorServiceJobsTimeout);

            return client.CheckSecurity3(connInfo, customPair, securityItem, username, userids, commonRequestParameters);
        }

        public byte[] CollectConnectorLogs(DateTime startDate, DateTime endDate, DiscoveryInfo discInfo, WsConnectionItem connectionItem)
        {
            // Here the additional connection fields are derived from the connection item through
            // ServiceSource rather than supplied by the caller.
            var client = CommonServiceMethods.GetConnection<DataConnector3, ConnectionItem>(connectionItem, ServiceSource.GetAdditionalConnectionFields(connectionItem), _connectorServiceTimeout);
            return client.CollectConnectorLogs3(startDate, endDate);
        }

        public DiscoveryInfo Describe(string url, NetworkCredential credentials, AuthenticationMode authenticationMode)
        {
            // No ConnectionItem is involved during discovery, so the proxy is built straight from
            // the URL, credentials and authentication mode.
            var client = CommonServiceMethods.GetConnection<DataConnector3>(url, credentials, authenticationMode, _connectorServiceTimeout);
            return client.Describe();
        }

        public bool EnableTroubleshooting(DiscoveryInfo discInfo, ConnectionItem connectionItem)
        {
            // Like CollectConnectorLogs, this derives the additional fields from the connection
            // item.
            var client = CommonServiceMethods.GetConnection<DataConnector3, ConnectionItem>(connectionItem, ServiceSource.GetAdditionalConnectionFields(connectionItem), _connectorServiceTimeout);
            return client.EnableTroubleshooting3();
        }

        public bool DisableTroubleshooting(DiscoveryInfo discInfo, ConnectionItem connectionItem)
        {
            var client = CommonServiceMethods.GetConnection<DataConnector3, ConnectionItem>(connectionItem, ServiceSource.GetAdditionalConnectionFields(connectionItem), _connectorServiceTimeout);
            return client.DisableTroubleshooting3();
        }

        public DataStoreInfoReturn GetAvailableDatastores(ConnectionInfo connInfo, CustomPair[] customPair, string filter1, string filter2, string filter3, string templateService, bool loadTemplates, CommonRequestParameters commonRequestParameters, DiscoveryInfo discInfo, ConnectionItem connectionItem, ServiceAdditionalConnectionFields additionalFields)
        {
            var client = CommonServiceMethods.GetConnection<DataConnector3, ConnectionItem>(connectionItem, additionalFields, _connectorServiceJobsTimeout);

            // Each pair is rebuilt as a new CustomPair from GetKey and GetValue before sending. A
            // null customPair array makes Select throw ArgumentNullException.
            var cpList = customPair.Select(pair => new CustomPair(pair.GetKey(), pair.GetValue())).ToArray();
            return client.GetAvailableDatastores3(connInfo, cpList, filter1, filter2, filter3, templateService, loadTemplates, commonRequestParameters);
        }

        public DataStoreTypeReturn GetDatastoreTypes(ConnectionInfo connInfo, CustomPair[] customPair, DataStoreInfo dataStoreInfo, CommonRequestParameters commonRequestParameters, DiscoveryInfo discInfo, ConnectionItem connectionItem)
        {
            var client = CommonServiceMethods.GetConnection<DataConnector3, ConnectionItem>(connectionItem, ServiceSource.GetAdditionalConnectionFields(connectionItem), _connectorServiceJobsTimeout);

            var cpList = customPair.Select(pair => new CustomPair(pair.GetKey(), pair.GetValue())).ToArray();
            // cpList is already an array, so this ToArray hands the proxy a further copy.
            return client.GetDatastoreTypes3(connInfo, cpList.ToArray(), dataStoreInfo, commonRequestParameters);
        }

        public SystemIdentityInfoReturn GetGroups(ConnectionInfo connInfo, CustomPair[] customPair, string additionalColumns, CommonRequestParameters commonRequestParameters, DiscoveryInfo discInfo, ConnectionItem connectionItem, ServiceAdditionalConnectionFields additionalFields)
        {
            var client = CommonServiceMethods.GetConnection<DataConnector3, ConnectionItem>(connectionItem, additionalFields, _connectorServiceJobsTimeout);
            // Unlike the datastore calls, this passes the caller's customPair array through
            // without rebuilding the pairs.
            return client.GetGroups3(connInfo, customPair, additionalColumns, commonRequestParameters);
        }

        public StringArrayReturn GetGroupsGroups(ConnectionInfo connInfo, CustomPair[] customPair, string groupId, CommonRequestParameters commonRequestParameters, DiscoveryInfo discInfo, ConnectionItem connectionItem, ServiceAdditionalConnectionFields additionalFields)
        {
            var client = CommonServiceMethods.GetConnection<DataConnector3, ConnectionItem>(connectionItem, additionalFields, _connectorServiceJobsTimeout);
            return client.GetGroupsGroups3(connInfo, customPair, groupId, commonRequestParameters);
        }

        public StringArrayReturn GetGroupUsers(ConnectionInfo connInfo, CustomPair[] customPair, string groupId, CommonRequestParameters commonRequestParameters, DiscoveryInfo discInfo, ConnectionItem connectionItem, ServiceAdditionalConnectionFields additionalFields)
        {
            var client = CommonServiceMethods.GetConnection<DataConnector3, ConnectionItem>(connectionItem, additionalFields, _connectorServiceJobsTimeout);
            return client.GetGroupsUsers3(connInfo, customPair, groupId, commonRequestParameters);
        }

        public SystemIdentityInfoReturn GetUsers(ConnectionInfo connInfo, CustomPair[] customPair, string additionalColumns, CommonRequestParameters commonRequestParameters, DiscoveryInfo discInfo, ConnectionItem connectionItem, ServiceAdditionalConnectionFields additionalFields)
        {
            var client = CommonServiceMethods.GetConnection<DataConnector3, ConnectionItem>(connectionItem, additionalFields, _connectorServiceJobsTimeout);
            return client.GetUsers3(connInfo, customPair, additionalColumns, commonRequestParameters);
        }

        public WebServiceInfo GetWebServices(string url, NetworkCredential credentials, AuthenticationMode authenticationMode, DiscoveryInfo discInfo, CommonRequestParameters commonRequestParameters)
        {
            var client = CommonServiceMethods.GetConnection<DataConnector3>(url, credentials, authenticationMode, _connectorServiceTimeout);
            return client.GetWebServices3(commonRequestParameters);
        }

        /// <summary>
        /// Fetches a single item, addressed by id, subid and folderSubId, with the parts to return
        /// selected by fetchType.
        /// </summary>
        public ItemReturn ItemData(ConnectionInfo connInfo, CustomPair[] connectionParams, CustomPair[] contentParams, string id, string subid, string folderSubId, DataStoreInfo dataStoreInfo, DataStoreTypeFilter dataStoreTypeFilter, int maxFileSize, System.Collections.Generic.List<string> allowedCrawlExtensions, DateTime lastUpdateDate, bool isIncremental, int currentCrawlID, int contentSourceId, string crawler, FetchTypeFlags fetchType, CommonRequestParameters commonRequestParameters, DiscoveryInfo discInfo, ConnectionItem connectionItem, ServiceAdditionalConnectionFields additionalFields)
        {
            var client = CommonServiceMethods.GetConnection<DataConnector3, ConnectionItem>(connectionItem, additionalFields, _connectorServiceTimeout);
            // Copying into a List lets a pair be appended below without altering the caller's
            // connectionParams array.
            var cpList = connectionParams.Select(pair => new CustomPair(pair.GetKey(), pair.GetValue())).ToList();

            // The fetch mode also travels as a connection parameter named FetchMode, holding
            // fetchType's ToString text. A FetchMode pair already in connectionParams is not
            // removed, so in that case both are sent.
            cpList.Add(new CustomPair("FetchMode", fetchType.ToString()));

            // fetchType is split into three booleans. For example, Metadata | Security gives
            // metadata true, raw data false and security true. A null allowedCrawlExtensions list
            // throws here, before the proxy is called.
            return client.ItemData3(connInfo, cpList.ToArray(), id, subid, folderSubId, dataStoreInfo, dataStoreTypeFilter, maxFileSize, allowedCrawlExtensions.ToArray(), lastUpdateDate, isIncremental, currentCrawlID, contentSourceId, crawler, fetchType.HasFlag(FetchTypeFlags.Metadata), fetchType.HasFlag(FetchTypeFlags.RawData), fetchType.HasFlag(FetchTypeFlags.Security), commonRequestParameters);
        }

        /// <summary>
        /// Tells the connector that a security sync has finished, under the jobs timeout.
        /// </summary>
        public ReturnInterface SecuritySyncComplete(ConnectionInfo connInfo, CommonRequestParameters commonRequestParameters, DiscoveryInfo discInfo, ConnectionItem connectionItem, ServiceAdditionalConnectionFields additionalFields)
        {
            var client = CommonServiceMethods.GetConnection<DataConnector3, ConnectionItem>(connectionItem, additionalFields, _connectorServiceJobsTimeout);
            return client.SecuritySyncComplete3(connInfo, commonRequestParameters);
        }
    }
}
