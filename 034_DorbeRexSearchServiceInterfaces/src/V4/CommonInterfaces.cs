using System;
using System.Web.Services;

namespace DorbeRex.Search.Service.Interfaces.V4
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
        /// <returns></returns>
        DiscoveryInfo Describe();

        /// <summary>
        /// Returns the web services this connector exposes. Takes only the common request
        /// parameters, so no connection or datastore is needed to call it.
        /// </summary>
        WebServiceInfo GetWebServices(CommonRequestParameters commonRequestParameters);


        /// <summary>
        /// Lists the item types within one datastore. Unlike GetAvailableDatastores, this takes a
        /// cancellation token, so a long type discovery can be stopped by the caller.
        /// </summary>
        DataStoreTypeReturn GetDatastoreTypes(ConnectionInfo conn, CustomPair[] customparams, DataStoreInfo datastore, CommonRequestParameters commonRequestParameters, System.Threading.CancellationToken cancellationToken);

        /// <summary>
        /// Lists the datastores reachable through the connection. filter1 to filter3 are passed
        /// through as given; templateService and loadTemplates govern whether templates are
        /// returned with the datastores.
        /// </summary>
        DataStoreInfoReturn GetAvailableDatastores(ConnectionInfo conn, CustomPair[] customparams, string filter1, string filter2, string filter3, string templateService, bool loadTemplates, CommonRequestParameters commonRequestParameters);

        /// <summary>
        /// Perform the full crawl. This may return just the datastore data, or may return the items for the first page of data.
        /// </summary>
        /// <param name="crawlRequestDetails">The CrawlRequestDetails.</param>
        /// <param name="crawlRequestFilters">The CrawlRequestFilters.</param>
        /// <param name="commonRequestParameters">The guid used in all logs for this process ID as it cycles through all steps of the crawl.</param>
        /// <param name="cancellationToken">The CancellationToken you can use in async methods to check for requests to cancel the method.</param>
        /// <returns>The details of the results of the request.</returns>
        FullCrawlFirstPageReturn FullCrawlFirstPage(CrawlRequestDetails crawlRequestDetails, CrawlRequestFilters crawlRequestFilters, CommonRequestParameters commonRequestParameters, System.Threading.CancellationToken cancellationToken);

        /// <summary>
        /// Perform the next page of indexing within the start.  This method should only return items.
        /// </summary>
        /// <param name="crawlRequestDetails">The CrawlRequestDetails.</param>
        /// <param name="crawlRequestFilters">The CrawlRequestFilters.</param>
        /// <param name="commonRequestParameters">The guid used in all logs for this process ID as it cycles through all steps of the crawl.</param>
        /// <param name="pageSyncToken">The SyncToken containing information needed to process this next page of items.</param>
        /// <param name="cancellationToken">The CancellationToken you can use in async methods to check for requests to cancel the method.</param>
        /// <returns>The details of the results of the request.</returns>
        CrawlReturn FullCrawlNextPage(CrawlRequestDetails crawlRequestDetails, CrawlRequestFilters crawlRequestFilters, CommonRequestParameters commonRequestParameters, SyncToken pageSyncToken, System.Threading.CancellationToken cancellationToken);

        /// <summary>
        /// Perform the incremental crawl.  This may return just the datastore data, or may return the items for the first page of data.
        /// </summary>
        /// <param name="crawlRequestDetails">The CrawlRequestDetails.</param>
        /// <param name="crawlRequestFilters">The CrawlRequestFilters.</param>
        /// <param name="commonRequestParameters">The guid used in all logs for this process ID as it cycles through all steps of the crawl.</param>
        /// <param name="deltaSyncToken">The SyncToken containing information needed to process this next page of items.</param>
        /// <param name="cancellationToken">The CancellationToken you can use in async methods to check for requests to cancel the method.</param>
        /// <returns>The details of the results of the request.</returns>
        CrawlReturn IncrementalCrawlFirstPage(CrawlRequestDetails crawlRequestDetails, CrawlRequestFilters crawlRequestFilters, CommonRequestParameters commonRequestParameters, SyncToken deltaSyncToken, System.Threading.CancellationToken cancellationToken);

        /// <summary>
        /// Perform the next page of indexing within the increment.  This method should only return items.
        /// </summary>
        /// <param name="crawlRequestDetails">The CrawlRequestDetails.</param>
        /// <param name="crawlRequestFilters">The CrawlRequestFilters.</param>
        /// <param name="commonRequestParameters">The guid used in all logs for this process ID as it cycles through all steps of the crawl.</param>
        /// <param name="deltaSyncToken">The SyncToken containing information needed to process this next page of items.</param>
        /// <param name="cancellationToken">The CancellationToken you can use in async methods to check for requests to cancel the method.</param>
        /// <returns>The details of the results of the request.</returns>
        CrawlReturn IncrementalCrawlNextPage(CrawlRequestDetails crawlRequestDetails, CrawlRequestFilters crawlRequestFilters, CommonRequestParameters commonRequestParameters, SyncToken deltaSyncToken, System.Threading.CancellationToken cancellationToken);

        /// <summary>
        /// Perform the first page of additional changes.  This may return just the datastore data, or may return the items for the first page of data.
        /// </summary>
        /// <param name="crawlRequestDetails">The CrawlRequestDetails.</param>
        /// <param name="additionalChangesRequestFilters">The AdditionalChangesRequestFilters.</param>
        /// <param name="commonRequestParameters">The guid used in all logs for this process ID as it cycles through all steps of the crawl.</param>
        /// <param name="deltaSyncToken">The SyncToken containing information needed to process this next page of items.</param>
        /// <param name="cancellationToken">The CancellationToken you can use in async methods to check for requests to cancel the method.</param>
        /// <returns>The details of the results of the request.</returns>
        CrawlReturn GetAdditionalChangesFirstPage(CrawlRequestDetails crawlRequestDetails, AdditionalChangesRequestFilters additionalChangesRequestFilters, CommonRequestParameters commonRequestParameters, SyncToken deltaSyncToken, System.Threading.CancellationToken cancellationToken);

        /// <summary>
        /// Perform the next page of additional changes. This method should only return items.
        /// </summary>
        /// <param name="crawlRequestDetails">The CrawlRequestDetails.</param>
        /// <param name="additionalChangesRequestFilters">The AdditionalChangesRequestFilters.</param>
        /// <param name="commonRequestParameters">The guid used in all logs for this process ID as it cycles through all steps of the crawl.</param>
        /// <param name="pageSyncToken">The SyncToken containing information needed to process this next page of items.</param>
        /// <param name="cancellationToken">The CancellationToken you can use in async methods to check for requests to cancel the method.</param>
        /// <returns>The details of the results of the request.</returns>
        CrawlReturn GetAdditionalChangesNextPage(CrawlRequestDetails crawlRequestDetails, AdditionalChangesRequestFilters additionalChangesRequestFilters, CommonRequestParameters commonRequestParameters, SyncToken pageSyncToken, System.Threading.CancellationToken cancellationToken);

        /// <summary>
        /// Retrieves the attributes and security, as well as the content of a specific item being crawled.
        /// </summary>
        /// <param name="itemDataRequestDetails">The ItemDataRequestDetails.</param>
        /// <param name="commonRequestParameters">The Guid used in all logs for this process ID as it cycles through all steps of the crawl.</param>
        /// <param name="crawlRequestFilters">The CrawlRequestFilters.</param>
        /// <returns>The details of the item being crawled.</returns>
        ItemReturn ItemData(ItemDataRequestDetails itemDataRequestDetails, CommonRequestParameters commonRequestParameters, CrawlRequestFilters crawlRequestFilters);


        /// <summary>
        /// Returns one page of users. Pass the SyncToken from the previous page to continue. The
        /// return type is a page, unlike the V1 to V3 GetUsers calls, which return a whole list.
        /// </summary>
        SystemIdentityInfoPageReturn GetUsers(ConnectionInfo conn, CustomPair[] customparams, CommonRequestParameters commonRequestParameters, SyncToken pageSyncToken, System.Threading.CancellationToken cancellationToken);

        /// <summary>
        /// Returns one page of groups, paged through pageSyncToken in the same way as GetUsers.
        /// </summary>
        SystemIdentityInfoPageReturn GetGroups(ConnectionInfo conn, CustomPair[] customparams, CommonRequestParameters commonRequestParameters, SyncToken pageSyncToken, System.Threading.CancellationToken cancellationToken);

        /// <summary>
        /// Returns the identifiers of the groups nested in groupId. The result is not paged, so a
        /// group with many members comes back in one array.
        /// </summary>
        StringArrayReturn GetGroupsGroups(ConnectionInfo conn, CustomPair[] customparams, string groupId, CommonRequestParameters commonRequestParameters, System.Threading.CancellationToken cancellationToken);

        /// <summary>
        /// Returns the identifiers of the users directly in groupId. Like GetGroupsGroups, the
        /// result is not paged.
        /// </summary>
        StringArrayReturn GetGroupsUsers(ConnectionInfo conn, CustomPair[] customparams, string groupId, CommonRequestParameters commonRequestParameters, System.Threading.CancellationToken cancellationToken);

        /// <summary>
        /// Called after user and group enumeration finishes, so the connector can close out the
        /// security sync. It takes no custom params or token.
        /// </summary>
        ReturnInterface SecuritySyncComplete(ConnectionInfo conn, CommonRequestParameters commonRequestParameters);

        /// <summary>
        /// Checks the access of one user to a batch of items. userids is an array, so a single
        /// username can map to several identifiers. V1 took a single userid.
        /// </summary>
        SecurityItemReturn CheckSecurity(ConnectionInfo conn, CustomPair[] customparams, SecurityItem[] items, string username, string[] userids, CommonRequestParameters commonRequestParameters);

        /// <summary>
        /// Collects connector logs between a Start and End date
        /// </summary>
        /// <param name="startDate">The Start DateTime.</param>
        /// <param name="endDate">The End DateTime.</param>
        /// <returns>A byte array of connector content in .zip format.</returns>
        byte[] CollectConnectorLogs(DateTime startDate, DateTime endDate);

        /// <summary>
        /// The call made to enable troubleshooting mode for this connector.
        /// </summary>
        /// <returns>True or false</returns>
        bool EnableTroubleshooting();

        /// <summary>
        /// The call made to disable troubleshooting mode for this connector.
        /// </summary>
        /// <returns>True or false</returns>
        bool DisableTroubleshooting();
    }

    /// <summary>
    /// IProcessingStage
    /// The interface that allows plugins to affect the crawl process in any intended way.
    /// </summary>
    public interface IProcessingStage
    {
        /// <summary>
        /// Runs once per item returned by a connector. Because it returns void, a plugin can only
        /// change the item by mutating itemReturn in place.
        /// </summary>
        void ProcessItem(IBaseItemReturn itemReturn, ConnectionParams param);
    }

    /// <summary>
    /// MetaDataTypeEnum
    /// The enumeration used to indicate the meta data type
    /// collected by the connector.
    /// </summary>
    public enum MetaDataTypeEnum
    {
        /// <summary>
        /// The declaration order sets the numeric values, 0 to 7. Reordering or inserting a member
        /// changes values that callers may already store.
        /// </summary>
        String,
        Bool,
        Double,
        Integer,
        Date,
        Table,
        Row,
        File
    }

    /// <summary>
    /// AccessLevel
    /// The enumeration used to indicate the different permission levels granted to the main services.
    /// </summary>
    public enum AccessLevel
    {
        /// <summary>
        /// ViewItem is 0 and ViewItemContent is 1, by declaration order. Add new levels at the end
        /// so existing values keep their meaning.
        /// </summary>
        ViewItem,
        ViewItemContent,
        FullControl
    }

    /// <summary>
    /// AccessType
    /// The enumeration used to indicate the different access types used in a permission set.
    /// </summary>
    public enum AccessType
    {
        /// <summary>
        /// Grant is 0, so an AccessType left at its default reads as Grant, not Deny.
        /// </summary>
        Grant,
        Deny
    }

    /// <summary>
    /// IdentityType
    /// The enumeration used to indicate types of entries in the collected permission sets.
    /// </summary>
    public enum IdentityType
    {
        /// <summary>
        /// Group is 0, so an IdentityType left at its default reads as Group.
        /// </summary>
        Group, 
        User
    }

    /// <summary>
    /// FetchTypeFlags
    /// The enumeration used to indicate the different options for fetching metadata.
    /// </summary>
    [Flags]
    public enum FetchTypeFlags
    {
        /// <summary>
        /// None is 1, not 0, so it is a real bit. It combines with the other flags, and a value of
        /// 0 matches no member. Test for None with HasFlag, not by comparing to 0.
        /// </summary>
        None = 1, 
        Security = 2,
        Metadata = 4,
        RawData = 8,
        /// <summary>
        /// The three Skip flags, 16, 32 and 64, are separate bits from the fetch flags 2, 4 and 8.
        /// For example, Metadata | SkipSecurityProcessing gives 68.
        /// </summary>
        SkipBlobProcessing = 16,
        SkipSecurityProcessing = 32,
        SkipMetadataProcessing = 64,
        /// <summary>
        /// Asks for the connector's diagnostic properties with the metadata.
        /// </summary>
        DiagnosticMetadata = 128
    }

    /// <summary>
    /// TraceLevel
    /// The enumeration used to indicate the different levels of tracing associated
    /// with the connectors.
    /// </summary>
    public enum TraceLevel
    {
        /// <summary>
        /// Ordered from least to most verbose, Error = 0 to Trace = 2, so comparing values orders
        /// the levels.
        /// </summary>
        Error,
        Warning,
        Trace
    }

    /// <summary>
    /// FileReturnType
    /// The enumeration user to indicate how the file retrieval should attempt to retrieve the file content.
    /// </summary>
    public enum FileReturnType
    {
        /// <summary>
        /// Indicates that DorbeRex should attempt to populate the FileObjectNode.  Fallback options for
        /// the static path and URLs can be specified in settings.
        /// </summary>
        BinaryObject,

        /// <summary>
        /// Indicates that DorbeRex should not attempt to populate the FileObjectNode and instead populate
        /// either the static path or a static URL.
        /// </summary>
        NoFile
    }
}
