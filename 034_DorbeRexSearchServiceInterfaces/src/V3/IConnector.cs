using System;
using System.Web.Services;

namespace DorbeRex.Search.Service.Interfaces.V3
{
    /// <summary>
    /// IConnector
    /// The primary interface that all connectors must implement
    /// </summary>
    public interface IConnector
    {
        /// <summary>
        /// Describe
        /// Returns an instance of DiscoveryService detailing all the properties and methods supported by this service.
        /// </summary>
        /// <returns>The discovery information as a DiscoveryInfo object.</returns>
        DiscoveryInfo Describe();

        /// <summary>
        /// The V3 methods use the "3" suffix and return V1 types, but take
        /// V4.CommonRequestParameters in place of a trace level.
        /// </summary>
        SystemIdentityInfoReturn GetUsers3(ConnectionInfo conn, CustomPair[] customparams, string additionalColumns, CommonRequestParameters commonRequestParameters);

        /// <summary>
        /// V3 form of GetGroups. It returns all groups at once, not paged.
        /// </summary>
        SystemIdentityInfoReturn GetGroups3(ConnectionInfo conn, CustomPair[] customparams, string additionalColumns, CommonRequestParameters commonRequestParameters);

        /// <summary>
        /// V3 form of GetGroupsUsers.
        /// </summary>
        StringArrayReturn GetGroupsUsers3(ConnectionInfo conn, CustomPair[] customparams, string groupId, CommonRequestParameters commonRequestParameters);

        /// <summary>
        /// V3 form of GetGroupsGroups.
        /// </summary>
        StringArrayReturn GetGroupsGroups3(ConnectionInfo conn, CustomPair[] customparams, string groupId, CommonRequestParameters commonRequestParameters);

        /// <summary>
        /// Unlike V2, this carries a suffix, so it does not share a signature with the V1
        /// SecuritySyncComplete.
        /// </summary>
        ReturnInterface SecuritySyncComplete3(ConnectionInfo conn, CommonRequestParameters commonRequestParameters);

        /// <summary>
        /// V3 form of CheckSecurity, taking an array of userids and the common request parameters.
        /// </summary>
        SecurityItemReturn CheckSecurity3(ConnectionInfo conn, CustomPair[] customparams, SecurityItem[] items, string username, string[] userids, CommonRequestParameters commonRequestParameters);

        /// <summary>
        /// V3 form of GetAvailableDatastores. It matches V4 except for the return type namespace.
        /// </summary>
        DataStoreInfoReturn GetAvailableDatastores3(ConnectionInfo conn, CustomPair[] customparams, string filter1, string filter2, string filter3, string templateService, bool loadTemplates, CommonRequestParameters commonRequestParameters);

        /// <summary>
        /// V3 form of GetDatastoreTypes. Unlike V4, it has no cancellation token.
        /// </summary>
        DataStoreTypeReturn GetDatastoreTypes3(ConnectionInfo conn, CustomPair[] customparams, DataStoreInfo datastore, CommonRequestParameters commonRequestParameters);

        /// <summary>
        /// Perform the full crawl. This may return just the datastore data, or may return the items for the first page of data.
        /// </summary>
        /// <param name="crawlRequestDetails">The CrawlRequestDetails.</param>
        /// <param name="crawlRequestFilters">The CrawlRequestFilters.</param>
        /// <param name="commonRequestParameters">The guid used in all logs for this process ID as it cycles through all steps of the crawl.</param>
        /// <returns>The details of the results of the request.</returns>
        FullCrawlFirstPageReturn FullCrawlFirstPage3(CrawlRequestDetails crawlRequestDetails, CrawlRequestFilters crawlRequestFilters, CommonRequestParameters commonRequestParameters);

        /// <summary>
        /// Perform the next page of indexing within the start.  This method should only return items.
        /// </summary>
        /// <param name="crawlRequestDetails">The CrawlRequestDetails.</param>
        /// <param name="crawlRequestFilters">The CrawlRequestFilters.</param>
        /// <param name="commonRequestParameters">The guid used in all logs for this process ID as it cycles through all steps of the crawl.</param>
        /// <param name="pageSyncToken">The SyncToken containing information needed to process this next page of items.</param>
        /// <returns>The details of the results of the request.</returns>
        CrawlReturn3 FullCrawlNextPage3(CrawlRequestDetails crawlRequestDetails, CrawlRequestFilters crawlRequestFilters, CommonRequestParameters commonRequestParameters, SyncToken pageSyncToken);

        /// <summary>
        /// Perform the incremental crawl.  This may return just the datastore data, or may return the items for the first page of data.
        /// </summary>
        /// <param name="crawlRequestDetails">The CrawlRequestDetails.</param>
        /// <param name="crawlRequestFilters">The CrawlRequestFilters.</param>
        /// <param name="commonRequestParameters">The guid used in all logs for this process ID as it cycles through all steps of the crawl.</param>
        /// <param name="deltaSyncToken">The SyncToken containing information needed to process this next page of items.</param>
        /// <returns>The details of the results of the request.</returns>
        CrawlReturn3 IncrementalCrawlFirstPage3(CrawlRequestDetails crawlRequestDetails, CrawlRequestFilters crawlRequestFilters, CommonRequestParameters commonRequestParameters, SyncToken deltaSyncToken);

        /// <summary>
        /// Perform the next page of indexing within the increment.  This method should only return items.
        /// </summary>
        /// <param name="deltaSyncToken">The SyncToken containing information needed to process this next page of items.</param>
        /// <returns>The details of the results of the request.</returns>
        CrawlReturn3 IncrementalCrawlNextPage3(CrawlRequestDetails crawlRequestDetails, CrawlRequestFilters crawlRequestFilters, CommonRequestParameters commonRequestParameters, SyncToken deltaSyncToken);

        /// <summary>
        /// Starts the additional-changes pass from deltaSyncToken. It returns CrawlReturn3, so V3
        /// callers get the V3 result shape even though the request types are V4.
        /// </summary>
        CrawlReturn3 GetAdditionalChangesFirstPage3(CrawlRequestDetails crawlRequestDetails, AdditionalChangesRequestFilters additionalChangesRequestFilters, CommonRequestParameters commonRequestParameters, SyncToken deltaSyncToken);

        /// <summary>
        /// Perform the next page of additional changes. This method should only return items.
        /// </summary>
        /// <param name="pageSyncToken">The SyncToken containing information needed to process this next page of items.</param>
        /// <returns>The details of the results of the request.</returns>
        CrawlReturn3 GetAdditionalChangesNextPage3(CrawlRequestDetails crawlRequestDetails, AdditionalChangesRequestFilters additionalChangesRequestFilters, CommonRequestParameters commonRequestParameters, SyncToken pageSyncToken);

        /// <summary>
        /// V3 still fetches an item through loose arguments, with get switches, where V4 bundles
        /// them into ItemDataRequestDetails. Unlike V2, it takes V3.DataStoreTypeFilter and has no
        /// sharePath.
        /// </summary>
        ItemReturn ItemData3(ConnectionInfo conn, CustomPair[] customparams, string id, string subid, string foldersubid, DataStoreInfo datastore, DataStoreTypeFilter typefilters, int maxFileSize, string[] allowedExtensions, DateTime lastUpdate, bool isIncremental, int crawlID, int contentID, string crawler, bool getmetadata, bool getsecurity, bool getfile, CommonRequestParameters commonRequestParameters);

        /// <summary>
        /// V3 form of GetWebServices, taking the common request parameters but returning the V1
        /// type.
        /// </summary>
        WebServiceInfo GetWebServices3(CommonRequestParameters commonRequestParameters);

        /// <summary>
        /// The call made to enable troubleshooting mode for this connector.
        /// </summary>
        /// <returns>True or false</returns>
        bool EnableTroubleshooting3();

        /// <summary>
        /// The call made to disable troubleshooting mode for this connector.
        /// </summary>
        /// <returns>True or false</returns>
        bool DisableTroubleshooting3();

        /// <summary>
        /// Collects connector logs between a Start and End date
        /// </summary>
        /// <param name="startDate">The Start DateTime.</param>
        /// <param name="endDate">The End DateTime.</param>
        /// <returns>A byte array of connector content in .zip format.</returns>
        byte[] CollectConnectorLogs3(DateTime startDate, DateTime endDate);
    }
}
