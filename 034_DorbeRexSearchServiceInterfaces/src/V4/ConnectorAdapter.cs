using System;
using System.Linq;
using System.Threading;

namespace DorbeRex.Search.Service.Interfaces.V4
{
    /// <summary> Exposes a V3 connector through the V4 IConnector interface.<br />
    /// Every call converts its arguments down to the V3 types, forwards them to the wrapped connector and converts the result up to the V4 types (null stays null).
    /// </summary>
    public class ConnectorAdapter : IConnector
    {
        /// <summary>
        /// This is the V3 connector that every call is forwarded to. Its construction does not
        /// check it for null.
        /// </summary>
        private readonly DorbeRex.Search.Service.Interfaces.V3.IConnector _baseConnector;

        public ConnectorAdapter(DorbeRex.Search.Service.Interfaces.V3.IConnector baseConnector)
        {
            _baseConnector = baseConnector;
        }

        /// <summary> Required by: all connectors. <br /> Provides information about the connector itself and the input fields that the Admin UI will display.
        /// </summary>
        public DiscoveryInfo Describe()
        {
            Interfaces.DiscoveryInfo baseDiscoveryInfo = _baseConnector.Describe();
            return baseDiscoveryInfo == null ? null : VersionConverter.UpgradeVersion(baseDiscoveryInfo);
        }

        /// <summary> Required by: all connectors except Basic, Lotus and OpenText. <br /> &#160;
        /// Connectors that requires these method, must send in the required element 
        /// to get the value back (ACLWebServices, DatabaseWebServices, SharepointWebServices...).<br />. </summary>
        public WebServiceInfo GetWebServices(CommonRequestParameters commonRequestParameters)
        {
            Interfaces.WebServiceInfo webServiceInfo = _baseConnector.GetWebServices3(commonRequestParameters != null ? VersionConverter.DowngradeVersion(commonRequestParameters) : null);
            return webServiceInfo == null ? null : VersionConverter.UpgradeVersion(webServiceInfo);
        }

        /// <summary> Required by: all connectors.<br /> If a connector supports more than one type of data source, this method will enumerate the types that can be selected in the Data Store edit page.
        /// </summary>
        public DataStoreTypeReturn GetDatastoreTypes(ConnectionInfo conn, CustomPair[] customparams, DataStoreInfo datastore, CommonRequestParameters commonRequestParameters, CancellationToken cancellationToken)
        {
            // Each CustomPair is downgraded on its own, so a null entry stays null at the same
            // position in the array.
            Interfaces.DataStoreTypeReturn dataStoreTypeReturn = _baseConnector.GetDatastoreTypes3(conn != null ? VersionConverter.DowngradeVersion(conn) : null, customparams != null ? customparams.Select(c => c != null ? VersionConverter.DowngradeVersion(c) : null).ToArray() : null, datastore != null ? VersionConverter.DowngradeVersion(datastore) : null, commonRequestParameters != null ? VersionConverter.DowngradeVersion(commonRequestParameters) : null);
            return dataStoreTypeReturn == null ? null : VersionConverter.UpgradeVersion(dataStoreTypeReturn);
        }

        /// <summary>
        /// Required by: all connectors.
        /// 
        /// This method allows the Admin UI (web front end) to let a user browse the types of data available in the backend source 
        /// (for example lists in Sharepoint or datastores in Lotus).
        /// </summary>
        /// <param name="conn">The ConnectionInfo element.</param>
        /// <param name="customparams">List of custom properties defined by the Connector developer.</param>
        public DataStoreInfoReturn GetAvailableDatastores(ConnectionInfo conn, CustomPair[] customparams, string filter1, string filter2, string filter3, string templateService, bool loadTemplates, CommonRequestParameters commonRequestParameters)
        {
            Interfaces.DataStoreInfoReturn dataStoreInfoReturn = _baseConnector.GetAvailableDatastores3(conn != null ? VersionConverter.DowngradeVersion(conn) : null, customparams != null ? customparams.Select(c => c != null ? VersionConverter.DowngradeVersion(c) : null).ToArray() : null, filter1, filter2, filter3, templateService, loadTemplates, commonRequestParameters != null ? VersionConverter.DowngradeVersion(commonRequestParameters) : null);
            return dataStoreInfoReturn == null ? null : VersionConverter.UpgradeVersion(dataStoreInfoReturn);
        }

        /// <summary> Required by: all connectors.<br /> As its name implies, this method handles the first batch sent back from a full crawl.<br />
        /// The Agent applies the filters defined in the DataStore object to the results of the first call to this method (for example filtering out files bigger than 10 Megabytes).
        /// </summary>
        public FullCrawlFirstPageReturn FullCrawlFirstPage(CrawlRequestDetails crawlRequestDetails, CrawlRequestFilters crawlRequestFilters, CommonRequestParameters commonRequestParameters, CancellationToken cancellationToken)
        {
            Interfaces.FullCrawlFirstPageReturn fullCrawlFirstPageReturn = _baseConnector.FullCrawlFirstPage3(crawlRequestDetails != null ? VersionConverter.DowngradeVersion(crawlRequestDetails) : null, crawlRequestFilters != null ? VersionConverter.DowngradeVersion(crawlRequestFilters) : null, commonRequestParameters != null ? VersionConverter.DowngradeVersion(commonRequestParameters) : null);
            return fullCrawlFirstPageReturn == null ? null : VersionConverter.UpgradeVersion(fullCrawlFirstPageReturn);
        }

        /// <summary> Required by: all connectors.<br /> As its name implies, this method is used for the nextpage of the FullCrawl process. This method is called until the outputs an NextDeltaToken value of "End", in connectors that does pagination.<br />
        /// The Agent applies the filters defined in the DataStore object to the results of the calls to this method.
        /// </summary>
        public CrawlReturn FullCrawlNextPage(CrawlRequestDetails crawlRequestDetails, CrawlRequestFilters crawlRequestFilters, CommonRequestParameters commonRequestParameters, SyncToken pageSyncToken, CancellationToken cancellationToken)
        {
            // The page token is downgraded without a null check, unlike the other arguments.
            Interfaces.CrawlReturn3 crawlReturn3 = _baseConnector.FullCrawlNextPage3(crawlRequestDetails != null ? VersionConverter.DowngradeVersion(crawlRequestDetails) : null, crawlRequestFilters != null ? VersionConverter.DowngradeVersion(crawlRequestFilters) : null, commonRequestParameters != null ? VersionConverter.DowngradeVersion(commonRequestParameters) : null, VersionConverter.DowngradeVersion(pageSyncToken));
            return crawlReturn3 == null ? null : VersionConverter.UpgradeVersion(crawlReturn3);
        }

        /// <summary> Required by: all connectors.<br /> This method does the first page of an Incremental crawl. This crawling strategy has no specific sorting order (since it only returns the ids and the dates of the objects).<br />
        /// The Agent applies the filters defined in the DataStore object to the results of the first call to this method.
        /// </summary>
        public CrawlReturn IncrementalCrawlFirstPage(CrawlRequestDetails crawlRequestDetails, CrawlRequestFilters crawlRequestFilters, CommonRequestParameters commonRequestParameters, SyncToken deltaSyncToken, CancellationToken cancellationToken)
        {
            Interfaces.CrawlReturn3 crawlReturn3 = _baseConnector.IncrementalCrawlFirstPage3(crawlRequestDetails != null ? VersionConverter.DowngradeVersion(crawlRequestDetails) : null, crawlRequestFilters != null ? VersionConverter.DowngradeVersion(crawlRequestFilters) : null, commonRequestParameters != null ? VersionConverter.DowngradeVersion(commonRequestParameters) : null, VersionConverter.DowngradeVersion(deltaSyncToken));
            return crawlReturn3 == null ? null : VersionConverter.UpgradeVersion(crawlReturn3);
        }

        /// <summary> Required by: all connectors.<br /> This method does the nextpages of an Incremental crawl. This crawling strategy has no specific sorting order (since it only returns the ids and the dates of the objects).<br />
        /// The Agent applies the filters defined in the DataStore object to the results of the calls to this method.
        /// </summary>
        public CrawlReturn IncrementalCrawlNextPage(CrawlRequestDetails crawlRequestDetails, CrawlRequestFilters crawlRequestFilters, CommonRequestParameters commonRequestParameters, SyncToken deltaSyncToken, CancellationToken cancellationToken)
        {
            Interfaces.CrawlReturn3 crawlReturn3 = _baseConnector.IncrementalCrawlNextPage3(crawlRequestDetails != null ? VersionConverter.DowngradeVersion(crawlRequestDetails) : null, crawlRequestFilters != null ? VersionConverter.DowngradeVersion(crawlRequestFilters) : null, commonRequestParameters != null ? VersionConverter.DowngradeVersion(commonRequestParameters) : null, VersionConverter.DowngradeVersion(deltaSyncToken));
            return crawlReturn3 == null ? null : VersionConverter.UpgradeVersion(crawlReturn3);
        }

        /// <summary> Required by: all connectors.<br /> This method does the first page of an additional changes crawl.<br />
        /// The Agent applies the Filters defined in the DataStore object to the results of the first call to this method.
        /// </summary>
        public CrawlReturn GetAdditionalChangesFirstPage(CrawlRequestDetails crawlRequestDetails, AdditionalChangesRequestFilters additionalChangesRequestFilters, CommonRequestParameters commonRequestParameters, SyncToken deltaSyncToken, CancellationToken cancellationToken)
        {
            Interfaces.CrawlReturn3 crawlReturn3 = _baseConnector.GetAdditionalChangesFirstPage3(crawlRequestDetails != null ? VersionConverter.DowngradeVersion(crawlRequestDetails) : null, additionalChangesRequestFilters != null ? VersionConverter.DowngradeVersion(additionalChangesRequestFilters) : null, commonRequestParameters != null ? VersionConverter.DowngradeVersion(commonRequestParameters) : null, VersionConverter.DowngradeVersion(deltaSyncToken));
            return crawlReturn3 == null ? null : VersionConverter.UpgradeVersion(crawlReturn3);
        }

        /// <summary> Required by: all connectors.<br /> This method does the nextpages for an additional changes crawl.<br />
        /// The Agent applies the Filters defined in the DataStore object to the results of the calls to this method.
        /// </summary>
        public CrawlReturn GetAdditionalChangesNextPage(CrawlRequestDetails crawlRequestDetails, AdditionalChangesRequestFilters additionalChangesRequestFilters, CommonRequestParameters commonRequestParameters, SyncToken pageSyncToken, CancellationToken cancellationToken)
        {
            Interfaces.CrawlReturn3 crawlReturn3 = _baseConnector.GetAdditionalChangesNextPage3(crawlRequestDetails != null ? VersionConverter.DowngradeVersion(crawlRequestDetails) : null, additionalChangesRequestFilters != null ? VersionConverter.DowngradeVersion(additionalChangesRequestFilters) : null, commonRequestParameters != null ? VersionConverter.DowngradeVersion(commonRequestParameters) : null, VersionConverter.DowngradeVersion(pageSyncToken));
            return crawlReturn3 == null ? null : VersionConverter.UpgradeVersion(crawlReturn3);
        }

        /// <summary> Required by: all connectors<br /> This is where the contents of an object gets to the Agent. Information such as metadata, security and the actual content (or raw data) is created in this method.</summary>
        public ItemReturn ItemData(ItemDataRequestDetails itemDataRequestDetails, CommonRequestParameters commonRequestParameters, CrawlRequestFilters crawlRequestFilters)
        {
            // itemDataRequestDetails and crawlRequestFilters are dereferenced directly, so neither
            // may be null. FetchType flags become the three separate metadata, security and
            // raw-data booleans that the V3 call expects.
            Interfaces.ItemReturn itemReturn = _baseConnector.ItemData3(itemDataRequestDetails.Connection != null ? VersionConverter.DowngradeVersion(itemDataRequestDetails.Connection) : null, itemDataRequestDetails.CustomParameters != null ? itemDataRequestDetails.CustomParameters.Select(p => p != null ? VersionConverter.DowngradeVersion(p) : null).ToArray() : null, itemDataRequestDetails.Id, itemDataRequestDetails.Subid, itemDataRequestDetails.FolderSubId, itemDataRequestDetails.DataStore != null ? VersionConverter.DowngradeVersion(itemDataRequestDetails.DataStore) : null, crawlRequestFilters.DataStoreTypeFilter != null ? VersionConverter.DowngradeVersion(crawlRequestFilters.DataStoreTypeFilter) : null, crawlRequestFilters.MaxFileSize, crawlRequestFilters.AllowedExtensions, crawlRequestFilters.LastUpdateFilter, itemDataRequestDetails.IsIncremental, itemDataRequestDetails.CrawlId, itemDataRequestDetails.ContentSourceId, itemDataRequestDetails.Crawler, itemDataRequestDetails.FetchType.HasFlag(FetchTypeFlags.Metadata), itemDataRequestDetails.FetchType.HasFlag(FetchTypeFlags.Security), itemDataRequestDetails.FetchType.HasFlag(FetchTypeFlags.RawData), commonRequestParameters != null ? VersionConverter.DowngradeVersion(commonRequestParameters) : null);
            return itemReturn == null ? null : VersionConverter.UpgradeVersion(itemReturn);
        }

        /// <summary> Required by: Connectors that has user security support.<br /> Returns a list of users from the target data source for a datastore.
        /// </summary>
        public SystemIdentityInfoPageReturn GetUsers(ConnectionInfo conn, CustomPair[] customparams, CommonRequestParameters commonRequestParameters, SyncToken pageSyncToken, CancellationToken cancellationToken)
        {
            // The V3 call takes no page token, so pageSyncToken and cancellationToken are not
            // passed on and null is sent in that position.
            Interfaces.SystemIdentityInfoReturn systemIdentityInfoReturn = _baseConnector.GetUsers3(conn != null ? VersionConverter.DowngradeVersion(conn) : null, customparams != null ? customparams.Select(p => p != null ? VersionConverter.DowngradeVersion(p) : null).ToArray() : null, null, commonRequestParameters != null ? VersionConverter.DowngradeVersion(commonRequestParameters) : null);
            return systemIdentityInfoReturn == null ? null : VersionConverter.UpgradeVersion(systemIdentityInfoReturn);
        }

        /// <summary> Required by: Connectors that has user security support.<br /> Returns a list of groups from the target data source if any.
        /// </summary>
        public SystemIdentityInfoPageReturn GetGroups(ConnectionInfo conn, CustomPair[] customparams, CommonRequestParameters commonRequestParameters, SyncToken pageSyncToken, CancellationToken cancellationToken)
        {
            // The V3 call takes no page token, so pageSyncToken and cancellationToken are not
            // passed on and null is sent in that position.
            Interfaces.SystemIdentityInfoReturn systemIdentityInfoReturn = _baseConnector.GetGroups3(conn != null ? VersionConverter.DowngradeVersion(conn) : null, customparams != null ? customparams.Select(p => p != null ? VersionConverter.DowngradeVersion(p) : null).ToArray() : null, null, commonRequestParameters != null ? VersionConverter.DowngradeVersion(commonRequestParameters) : null);
            return systemIdentityInfoReturn == null ? null : VersionConverter.UpgradeVersion(systemIdentityInfoReturn);
        }

        /// <summary> Required by: Connectors that has both user and group security support.<br /> Takes a group id, returns all the users in that group. </summary>
        public StringArrayReturn GetGroupsUsers(ConnectionInfo conn, CustomPair[] customparams, string groupId, CommonRequestParameters commonRequestParameters, CancellationToken cancellationToken)
        {
            Interfaces.StringArrayReturn stringArrayReturn = _baseConnector.GetGroupsUsers3(conn != null ? VersionConverter.DowngradeVersion(conn) : null, customparams != null ? customparams.Select(p => p != null ? VersionConverter.DowngradeVersion(p) : null).ToArray() : null, groupId, commonRequestParameters != null ? VersionConverter.DowngradeVersion(commonRequestParameters) : null);
            return stringArrayReturn == null ? null : VersionConverter.UpgradeVersion(stringArrayReturn);
        }

        /// <summary> Required by: Connectors that has group to group support.<br /> Takes a group id, returns all the groups in that group. </summary>
        public StringArrayReturn GetGroupsGroups(ConnectionInfo conn, CustomPair[] customparams, string groupId, CommonRequestParameters commonRequestParameters, CancellationToken cancellationToken)
        {
            Interfaces.StringArrayReturn stringArrayReturn = _baseConnector.GetGroupsGroups3(conn != null ? VersionConverter.DowngradeVersion(conn) : null, customparams != null ? customparams.Select(p => p != null ? VersionConverter.DowngradeVersion(p) : null).ToArray() : null, groupId, commonRequestParameters != null ? VersionConverter.DowngradeVersion(commonRequestParameters) : null);
            return stringArrayReturn == null ? null : VersionConverter.UpgradeVersion(stringArrayReturn);
        }

        /// <summary> Required by: all connectors that have the CanCheckLastSecuritySync property set to true. <br />
        /// Lets a connector dev do some cleanup if needed when a security sync operation completes. </summary>
        public ReturnInterface SecuritySyncComplete(ConnectionInfo conn, CommonRequestParameters commonRequestParameters)
        {
            Interfaces.ReturnInterface returnInterface = _baseConnector.SecuritySyncComplete3(conn != null ? VersionConverter.DowngradeVersion(conn) : null, commonRequestParameters != null ? VersionConverter.DowngradeVersion(commonRequestParameters) : null);
            return returnInterface == null ? null : VersionConverter.UpgradeVersion(returnInterface);
        }

        /// <summary> Required by: Connectors that has save item security support.<br /> This method is called when the Agent wants to verify if the current user has access to a selection of items. </summary>
        public SecurityItemReturn CheckSecurity(ConnectionInfo conn, CustomPair[] customparams, SecurityItem[] items, string username, string[] userids, CommonRequestParameters commonRequestParameters)
        {
            // Each SecurityItem is downgraded on its own, so a null entry stays null at the same
            // position in the array.
            Interfaces.SecurityItemReturn securityItemReturn = _baseConnector.CheckSecurity3(conn != null ? VersionConverter.DowngradeVersion(conn) : null, customparams != null ? customparams.Select(p => p != null ? VersionConverter.DowngradeVersion(p) : null).ToArray() : null, items != null ? items.Select(item => item != null ? VersionConverter.DowngradeVersion(item) : null).ToArray() : null, username, userids, commonRequestParameters != null ? VersionConverter.DowngradeVersion(commonRequestParameters) : null);
            return securityItemReturn == null ? null : VersionConverter.UpgradeVersion(securityItemReturn);
        }

        /// <summary> Required by: all connectors. <br /> The method retrieves the connector logs in the specified range in a zip array of bytes. </summary>
        public byte[] CollectConnectorLogs(DateTime startDate, DateTime endDate)
        {
            // The byte array is returned as-is, because it has no versioned type to convert.
            return _baseConnector.CollectConnectorLogs3(startDate, endDate);
        }

        /// <summary>Required by: all connectors. <br /> The method sets troubleshooting mode to true and returns true if any issue was encountered, false otherwise. </summary>
        public bool EnableTroubleshooting()
        {
            return _baseConnector.EnableTroubleshooting3();
        }

        /// <summary> Required by: all connectors. <br /> The method sets troubleshooting mode to false and returns true if any issue was encountered, false otherwise. </summary>
        public bool DisableTroubleshooting()
        {
            return _baseConnector.DisableTroubleshooting3();
        }
    }
}
