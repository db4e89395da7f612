/*
 * Version 3 contract that a data connector implements on top of Describe. It covers connection
 * setup, crawling, single-item retrieval, identity and security queries, and troubleshooting.
 * Nearly every call takes CommonRequestParameters; the log and troubleshooting calls take none.
 */
using DorbeRex.Search.Service.Interfaces.Attributes;
using DorbeRex.Search.Service.Interfaces.Common;

namespace DorbeRex.Search.Service.Interfaces.Contracts
{
    public interface IDataConnector3 : IDataConnectorDiscovery
    {   
        WebServiceInfo GetWebServices3(CommonRequestParameters commonRequestParameters);
        DataStoreTypeReturn GetDatastoreTypes3(ConnectionInfo conn, CustomPair[] customparams, DataStoreInfo datastore, CommonRequestParameters commonRequestParameters);
        DataStoreInfoReturn GetAvailableDatastores3(ConnectionInfo conn, CustomPair[] customparams, string filter1, string filter2, string filter3, string templateService, bool loadTemplates, CommonRequestParameters commonRequestParameters);
        /// <summary>
        /// Crawls are paged: each first-page call has a matching next-page call, and every
        /// next-page call receives a page SyncToken.
        /// </summary>
        FullCrawlFirstPageReturn FullCrawlFirstPage3(CrawlRequestDetails crawlRequestDetails, CrawlRequestFilters crawlRequestFilters, CommonRequestParameters commonRequestParameters);
        CrawlReturn3 FullCrawlNextPage3(CrawlRequestDetails crawlRequestDetails, CrawlRequestFilters crawlRequestFilters, CommonRequestParameters commonRequestParameters, SyncToken pageSyncToken);
        /// <summary>
        /// Unlike FullCrawlFirstPage3, the incremental and additional-changes first pages also take
        /// a delta SyncToken, and all of their pages return CrawlReturn3.
        /// </summary>
        CrawlReturn3 IncrementalCrawlFirstPage3(CrawlRequestDetails crawlRequestDetails, CrawlRequestFilters crawlRequestFilters, CommonRequestParameters commonRequestParameters, SyncToken deltaSyncToken);
        CrawlReturn3 IncrementalCrawlNextPage3(CrawlRequestDetails crawlRequestDetails, CrawlRequestFilters crawlRequestFilters, CommonRequestParameters commonRequestParameters, SyncToken pageSyncToken);        
        /// <summary>
        /// Additional-changes calls take AdditionalChangesRequestFilters in place of
        /// CrawlRequestFilters.
        /// </summary>
        CrawlReturn3 GetAdditionalChangesFirstPage3(CrawlRequestDetails crawlRequestDetails, AdditionalChangesRequestFilters additionalChangesRequestFilters, CommonRequestParameters commonRequestParameters, SyncToken deltaSyncToken);
        CrawlReturn3 GetAdditionalChangesNextPage3(CrawlRequestDetails crawlRequestDetails, AdditionalChangesRequestFilters additionalChangesRequestFilters, CommonRequestParameters commonRequestParameters, SyncToken pageSyncToken);       
        /// <summary>
        /// Fetches one item, addressed by id, subid and foldersubid within a datastore. The flags
        /// getmetadata, getsecurity and getfile choose which parts are requested; size and
        /// extension limits and the crawl context are passed alongside them.
        /// </summary>
        ItemReturn ItemData3(ConnectionInfo conn, CustomPair[] customparams, string id, string subid, string foldersubid, DataStoreInfo datastore, DataStoreTypeFilter typefilters, int maxFileSize, string[] allowedExtensions, 
            System.DateTime lastUpdate, bool isIncremental, int crawlID, int contentID, string crawler, bool getmetadata, bool getsecurity, bool getfile, CommonRequestParameters commonRequestParameters);

        /// <summary>
        /// additionalColumns is passed as a single string, not as a list.
        /// </summary>
        SystemIdentityInfoReturn GetGroups3(ConnectionInfo conn, CustomPair[] customparams, string additionalColumns, CommonRequestParameters commonRequestParameters);
        SystemIdentityInfoReturn GetUsers3(ConnectionInfo conn, CustomPair[] customparams, string additionalColumns, CommonRequestParameters commonRequestParameters);

        /// <summary>
        /// Group membership is read with two calls, one for nested groups and one for users, and
        /// each returns a string array.
        /// </summary>
        StringArrayReturn GetGroupsGroups3(ConnectionInfo conn, CustomPair[] customparams, string groupId, CommonRequestParameters commonRequestParameters);
        StringArrayReturn GetGroupsUsers3(ConnectionInfo conn, CustomPair[] customparams, string groupId, CommonRequestParameters commonRequestParameters);

        ReturnInterface SecuritySyncComplete3(ConnectionInfo conn, CommonRequestParameters commonRequestParameters);
        /// <summary>
        /// Checks a batch of items for a user who is given both by name and by a list of ids.
        /// </summary>
        SecurityItemReturn CheckSecurity3(ConnectionInfo conn, CustomPair[] customparams, SecurityItem[] items, string username, string[] userids, CommonRequestParameters commonRequestParameters);

        /// <summary>
        /// These calls take a date range or nothing at all, with no connection or request
        /// parameters.
        /// </summary>
        byte[] CollectConnectorLogs3(System.DateTime startDate, System.DateTime endDate);
        bool EnableTroubleshooting3();
        bool DisableTroubleshooting3();        
    }
}
