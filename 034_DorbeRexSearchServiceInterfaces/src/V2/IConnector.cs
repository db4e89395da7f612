using System;
using System.Web.Services;

namespace DorbeRex.Search.Service.Interfaces.V2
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
        /// The V2 methods carry a "2" suffix so one class can implement both V1 and V2 without
        /// overload clashes. This one adds customparams to the V1 GetUsers.
        /// </summary>
        SystemIdentityInfoReturn GetUsers2(ConnectionInfo conn, CustomPair[] customparams, string additionalColumns, TraceLevel tl);

        /// <summary>
        /// V2 form of GetGroups, with customparams added and the same unpaged return.
        /// </summary>
        SystemIdentityInfoReturn GetGroups2(ConnectionInfo conn, CustomPair[] customparams, string additionalColumns, TraceLevel tl);

        /// <summary>
        /// V2 form of GetGroupsUsers, with customparams added.
        /// </summary>
        StringArrayReturn GetGroupsUsers2(ConnectionInfo conn, CustomPair[] customparams, string groupId, TraceLevel tl);

        /// <summary>
        /// V2 form of GetGroupsGroups, with customparams added.
        /// </summary>
        StringArrayReturn GetGroupsGroups2(ConnectionInfo conn, CustomPair[] customparams, string groupId, TraceLevel tl);

        /// <summary>
        /// This name has no "2" suffix and its signature matches V1. A class implementing both V1
        /// and V2 can satisfy both with a single method.
        /// </summary>
        ReturnInterface SecuritySyncComplete(ConnectionInfo conn, TraceLevel tl);

        /// <summary>
        /// V2 switches from V1's single userid to an array of userids.
        /// </summary>
        SecurityItemReturn CheckSecurity2(ConnectionInfo conn, CustomPair[] customparams, SecurityItem[] items, string username, string[] userids, TraceLevel tl);

        /// <summary>
        /// V2 form of GetServers, with customparams added.
        /// </summary>
        StringArrayReturn GetServers2(ConnectionInfo conn, CustomPair[] customparams, TraceLevel tl);

        /// <summary>
        /// V2 adds templateService and loadTemplates, matching the V4 parameter set except that it
        /// takes a trace level.
        /// </summary>
        DataStoreInfoReturn GetAvailableDatastores2(ConnectionInfo conn, CustomPair[] customparams, string filter1, string filter2, string filter3, string templateService, bool loadTemplates, TraceLevel tl);

        /// <summary>
        /// V2 form of GetDatastoreTypes, with customparams added.
        /// </summary>
        DataStoreTypeReturn GetDatastoreTypes2(ConnectionInfo conn, CustomPair[] customparams, DataStoreInfo datastore, TraceLevel tl);

        /// <summary>
        /// Pages through page, a number, and not through a SyncToken. foldersubId scopes the crawl
        /// to a subfolder. crawlID and contentID identify the run.
        /// </summary>
        CrawlReturn Crawl2(ConnectionInfo conn, CustomPair[] customparams, DataStoreInfo datastore, string foldersubId,
            DataStoreTypeFilter typefilters, string customFilter, string[] allowedExtensions, DateTime lastUpdate, bool isIncremental,
            int maxReturns, int maxFileSize, int crawlID, int contentID, string crawler, int page, TraceLevel tl);

        /// <summary>
        /// The getmetadata, getsecurity and getfile switches let one call return any subset of the
        /// item parts, in place of the V4 FetchTypeFlags.
        /// </summary>
        ItemReturn ItemData2(ConnectionInfo conn, CustomPair[] customparams, string id, string subid, string foldersubid, DataStoreInfo datastore, DataStoreTypeFilter typefilters, string sharePath, int maxFileSize, string[] allowedExtensions, DateTime lastUpdate, bool isIncremental, int crawlID, int contentID, string crawler, bool getmetadata, bool getsecurity, bool getfile, TraceLevel tl);

        /// <summary>
        /// Returns the items whose security changed since lastUpdate. This is V2's counterpart to
        /// the V4 additional-changes calls, with a maxReturns cap and no paging token.
        /// </summary>
        CrawlReturn GetSecurityChanges(ConnectionInfo conn, CustomPair[] customparams, string foldersubid, DataStoreInfo datastore, DataStoreTypeFilter typefilters, string customFilter, DateTime lastUpdate, int maxReturns, int crawlID, int contentID, string crawler, TraceLevel tl);

        /// <summary>
        /// Unlike V3 and V4, it takes only a trace level, not the common request parameters.
        /// </summary>
        WebServiceInfo GetWebServices(TraceLevel tl);

        // **************************************************************************
        // NOTE: The following functions are used to manage the Troubleshooting
        // mode of the Connector.
        // **************************************************************************
        /// <summary>
        /// The call made to enable troubleshooting mode for this connector.
        /// </summary>
        /// <returns>True or false</returns>
        bool EnableTroubleshooting2();

        /// <summary>
        /// The call made to disable troubleshooting mode for this connector.
        /// </summary>
        /// <returns>True or false</returns>
        bool DisableTroubleshooting2();

        /// <summary>
        /// Collects connector logs between a Start and End date
        /// </summary>
        /// <param name="startDate">The Start DateTime.</param>
        /// <param name="endDate">The End DateTime.</param>
        /// <returns>A byte array of connector content in .zip format.</returns>
        byte[] CollectConnectorLogs2(DateTime startDate, DateTime endDate);
    }
}
