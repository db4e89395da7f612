/*
 * Serves V3 connector requests by translating them into calls on a V2 connector supplied to the
 * constructor. Most methods forward their arguments unchanged and convert only the LogLevel in
 * CommonRequestParameters to a TraceLevel through VersionConverter.DowngradeEnum. The crawl and
 * additional-changes methods also assemble the V2 crawl arguments from the request objects. They
 * keep page and last-modified state inside SyncToken strings and turn each CrawlReturn into a V3
 * result through VersionConverter. A full crawl calls FullCrawlFirstPage3 and then
 * FullCrawlNextPage3 with each returned token, and the first full page also returns a timestamp
 * token for the additional-changes methods.
 */
using System;
namespace DorbeRex.Search.Service.Interfaces.V3
{
    public class ConnectorAdapter : DorbeRex.Search.Service.Interfaces.V3.IConnector
    {
        /// <summary>
        /// Every call is delegated to this connector. A null argument is accepted by the
        /// constructor and fails only on the first delegated call.
        /// </summary>
        private readonly DorbeRex.Search.Service.Interfaces.V2.IConnector _baseConnector;
        public ConnectorAdapter(DorbeRex.Search.Service.Interfaces.V2.IConnector baseConnector)
        {
            _baseConnector = baseConnector;
        }
        public DiscoveryInfo Describe()
        {
            return _baseConnector.Describe();
        }

        /// <summary>
        /// DowngradeEnum throws NotSupportedException for any log level it does not map, before the
        /// V2 connector is reached, and a null commonRequestParameters throws
        /// NullReferenceException at the same point. Both apply to every method here that passes a
        /// trace level.
        /// </summary>
        public WebServiceInfo GetWebServices3(CommonRequestParameters commonRequestParameters)
        {
            return _baseConnector.GetWebServices(
                    VersionConverter.DowngradeEnum(commonRequestParameters.TraceLevel)
            );
        }

        public DataStoreInfoReturn GetAvailableDatastores3(ConnectionInfo conn, CustomPair[] customparams, string filter1, string filter2, string filter3, string templateService, bool loadTemplates, CommonRequestParameters commonRequestParameters)
        {
            return _baseConnector.GetAvailableDatastores2(
                conn, customparams, filter1, filter2, filter3, templateService, loadTemplates,
                VersionConverter.DowngradeEnum(commonRequestParameters.TraceLevel)
            );
        }

        public DataStoreTypeReturn GetDatastoreTypes3(ConnectionInfo conn, CustomPair[] customparams, DataStoreInfo datastore, CommonRequestParameters commonRequestParameters)
        {
            return _baseConnector.GetDatastoreTypes2(
                conn, customparams, datastore,
                VersionConverter.DowngradeEnum(commonRequestParameters.TraceLevel)
            );
        }

        public FullCrawlFirstPageReturn FullCrawlFirstPage3(CrawlRequestDetails crawlRequestDetails, CrawlRequestFilters crawlRequestFilters, CommonRequestParameters commonRequestParameters)
        {
            // Taken before the crawl starts, so changes made while the crawl runs fall at or after
            // the additional-changes timestamp returned with this page.
            var requestStartTimestamp = DateTime.UtcNow;
            // Read from the MaxReturns custom parameter, or 0 when it is absent.
            var maxReturns = VersionConverter.GetMaxReturnsForFullCrawl(crawlRequestDetails);
            // A first page is requested with isIncremental false, page 0, and the caller's
            // LastUpdateFilter.
            var baseReturn = _baseConnector.Crawl2(
               crawlRequestDetails.Connection, crawlRequestDetails.CustomParameters, crawlRequestDetails.DataStore,
               crawlRequestDetails.FolderSubId, crawlRequestFilters.DataStoreTypeFilter, crawlRequestFilters.CustomFilter,
               crawlRequestFilters.AllowedExtensions, crawlRequestFilters.LastUpdateFilter, false,
               maxReturns, crawlRequestFilters.MaxFileSize, crawlRequestDetails.CrawlId, crawlRequestDetails.ContentSourceId,
               crawlRequestDetails.Crawler, 0, VersionConverter.DowngradeEnum(commonRequestParameters.TraceLevel)
            );

            // NextSyncToken holds page 1 when more items exist and page 0 otherwise, together with
            // the crawl's lastUpdateDate.
            return VersionConverter.UpgradeVersionForFullCrawlFirstPage(baseReturn, requestStartTimestamp);
        }

        public CrawlReturn3 FullCrawlNextPage3(CrawlRequestDetails crawlRequestDetails, CrawlRequestFilters crawlRequestFilters, CommonRequestParameters commonRequestParameters, SyncToken pageSyncToken)
        {
            // Parses the token back into the page number and last-modified time written by the
            // previous page's result.
            var syncTokenDataConnector2 = new SyncTokenDataConnector2(pageSyncToken.ToString());
            var maxReturns = VersionConverter.GetMaxReturnsForFullCrawl(crawlRequestDetails);
            // Unlike the first page, lastUpdate comes from the token rather than from
            // LastUpdateFilter, so each later page reuses the lastUpdateDate that the previous
            // page reported.
            var baseReturn = _baseConnector.Crawl2(
               crawlRequestDetails.Connection, crawlRequestDetails.CustomParameters, crawlRequestDetails.DataStore,
               crawlRequestDetails.FolderSubId, crawlRequestFilters.DataStoreTypeFilter, crawlRequestFilters.CustomFilter,
               crawlRequestFilters.AllowedExtensions, syncTokenDataConnector2.LastModified, false,
               maxReturns, crawlRequestFilters.MaxFileSize, crawlRequestDetails.CrawlId, crawlRequestDetails.ContentSourceId,
               crawlRequestDetails.Crawler, syncTokenDataConnector2.Page, VersionConverter.DowngradeEnum(commonRequestParameters.TraceLevel)
            );

            // Example: a token with Page 1 requests page 1 and, if more items exist, returns a
            // token with Page 2. When moreExist is false, the converter writes Page 0 instead.
            return VersionConverter.UpgradeVersion(baseReturn, (syncTokenDataConnector2.Page + 1));
        }

        public CrawlReturn3 IncrementalCrawlFirstPage3(CrawlRequestDetails crawlRequestDetails, CrawlRequestFilters crawlRequestFilters, CommonRequestParameters commonRequestParameters, SyncToken deltaSyncToken)
        {
            // The delta token is read into a SyncTokenDataConnector2, and only its LastModified is
            // used here.
            var tokenData = SyncTokenUtils.SyncTokenToSyncTokenDataConnector2(deltaSyncToken);
            // int.MaxValue asks the V2 connector for every change in a single page.
            var maxReturns = VersionConverter.GetMaxReturnsForIncrementalCrawlAndGetChanges();
            // isIncremental is true and the page argument is 0.
            var baseReturn = _baseConnector.Crawl2(
               crawlRequestDetails.Connection, crawlRequestDetails.CustomParameters, crawlRequestDetails.DataStore,
               crawlRequestDetails.FolderSubId, crawlRequestFilters.DataStoreTypeFilter, crawlRequestFilters.CustomFilter,
               crawlRequestFilters.AllowedExtensions, tokenData.LastModified, true,
               maxReturns, crawlRequestFilters.MaxFileSize, crawlRequestDetails.CrawlId, crawlRequestDetails.ContentSourceId,
               crawlRequestDetails.Crawler, 0, VersionConverter.DowngradeEnum(commonRequestParameters.TraceLevel)
            );

            // No page is passed, so the returned token always carries Page 0 along with the
            // crawl's lastUpdateDate.
            return VersionConverter.UpgradeVersion(baseReturn);
        }

        public CrawlReturn3 IncrementalCrawlNextPage3(CrawlRequestDetails crawlRequestDetails, CrawlRequestFilters crawlRequestFilters, CommonRequestParameters commonRequestParameters, SyncToken pageSyncToken)
        {
            // Always throws NotSupportedException; the first incremental page never returns a
            // token with a page above 0.
            throw new NotSupportedException();
        }

        public CrawlReturn3 GetAdditionalChangesFirstPage3(
            CrawlRequestDetails crawlRequestDetails,
            AdditionalChangesRequestFilters additionalChangesRequestFilters,
            CommonRequestParameters commonRequestParameters,
            SyncToken deltaSyncToken)
        {
            // Taken before the call, so the next additional-changes token starts at or before any
            // change made while this request runs.
            var requestStartTimestamp = DateTime.UtcNow;
            // The delta token is read only as a last-update time.
            var lastUpdateDate = SyncTokenUtils.SyncTokenToLastUpdateTime(deltaSyncToken);
            var maxReturns = VersionConverter.GetMaxReturnsForIncrementalCrawlAndGetChanges();
            // Named arguments make the V2 parameter mapping explicit. No page argument is sent,
            // and maxReturns is int.MaxValue.
            var baseReturn = _baseConnector.GetSecurityChanges(
                conn: crawlRequestDetails.Connection, customparams: crawlRequestDetails.CustomParameters, foldersubid: crawlRequestDetails.FolderSubId,
                datastore: crawlRequestDetails.DataStore, typefilters: additionalChangesRequestFilters.DataStoreTypeFilter, customFilter: additionalChangesRequestFilters.CustomFilter,
                lastUpdate: lastUpdateDate, maxReturns: maxReturns,
                crawlID: crawlRequestDetails.CrawlId, contentID: crawlRequestDetails.ContentSourceId, crawler: crawlRequestDetails.Crawler,
                tl: VersionConverter.DowngradeEnum(commonRequestParameters.TraceLevel)
            );

            // NextSyncToken becomes this request's start time in round-trip format, replacing the
            // time read from the incoming token.
            return VersionConverter.UpgradeVersionForGetAdditionalChanges(baseReturn, requestStartTimestamp);
        }

        public CrawlReturn3 GetAdditionalChangesNextPage3(
            CrawlRequestDetails crawlRequestDetails,
            AdditionalChangesRequestFilters additionalChangesRequestFilters,
            CommonRequestParameters commonRequestParameters,
            SyncToken pageSyncToken)
        {
            // Always throws NotSupportedException.
            throw new NotSupportedException();
        }

        public ItemReturn ItemData3(ConnectionInfo conn, CustomPair[] customparams, string id, string subid, string foldersubid, DataStoreInfo datastore, DataStoreTypeFilter typefilters, int maxFileSize, string[] allowedExtensions, DateTime lastUpdate, bool isIncremental, int crawlID, int contentID, string crawler, bool getmetadata, bool getsecurity, bool getfile, CommonRequestParameters commonRequestParameters)
        {
            // null fills the V2 argument that follows typefilters, which has no V3 counterpart;
            // all other arguments pass through in their original order.
            return _baseConnector.ItemData2(conn, customparams, id, subid, foldersubid, datastore, typefilters, null, maxFileSize, allowedExtensions, lastUpdate, isIncremental, crawlID, contentID, crawler, getmetadata, getsecurity, getfile, VersionConverter.DowngradeEnum(commonRequestParameters.TraceLevel));
        }

        public SystemIdentityInfoReturn GetUsers3(ConnectionInfo conn, CustomPair[] customparams, string additionalColumns, CommonRequestParameters commonRequestParameters)
        {
            return _baseConnector.GetUsers2(conn, customparams, additionalColumns, VersionConverter.DowngradeEnum(commonRequestParameters.TraceLevel));
        }

        public SystemIdentityInfoReturn GetGroups3(ConnectionInfo conn, CustomPair[] customparams, string additionalColumns, CommonRequestParameters commonRequestParameters)
        {
            return _baseConnector.GetGroups2(conn, customparams, additionalColumns, VersionConverter.DowngradeEnum(commonRequestParameters.TraceLevel));
        }

        public StringArrayReturn GetGroupsUsers3(ConnectionInfo conn, CustomPair[] customparams, string groupId, CommonRequestParameters commonRequestParameters)
        {
            return _baseConnector.GetGroupsUsers2(conn, customparams, groupId, VersionConverter.DowngradeEnum(commonRequestParameters.TraceLevel));
        }

        public StringArrayReturn GetGroupsGroups3(ConnectionInfo conn, CustomPair[] customparams, string groupId, CommonRequestParameters commonRequestParameters)
        {
            return _baseConnector.GetGroupsGroups2(conn, customparams, groupId, VersionConverter.DowngradeEnum(commonRequestParameters.TraceLevel));
        }

        public ReturnInterface SecuritySyncComplete3(ConnectionInfo conn, CommonRequestParameters commonRequestParameters)
        {
            return _baseConnector.SecuritySyncComplete(conn, VersionConverter.DowngradeEnum(commonRequestParameters.TraceLevel));
        }

        public SecurityItemReturn CheckSecurity3(ConnectionInfo conn, CustomPair[] customparams, SecurityItem[] items, string username, string[] userids, CommonRequestParameters commonRequestParameters)
        {
            // userids is an array and is passed on unchanged.
            return _baseConnector.CheckSecurity2(conn, customparams, items, username, userids, VersionConverter.DowngradeEnum(commonRequestParameters.TraceLevel));
        }

        /// <summary>
        /// The log and troubleshooting methods take no request parameters, so no trace-level
        /// conversion happens.
        /// </summary>
        public byte[] CollectConnectorLogs3(DateTime startDate, DateTime endDate)
        {
            return _baseConnector.CollectConnectorLogs2(startDate, endDate);
        }

        public bool EnableTroubleshooting3()
        {
            return _baseConnector.EnableTroubleshooting2();
        }

        public bool DisableTroubleshooting3()
        {
            return _baseConnector.DisableTroubleshooting2();
        }
    }
}
