/*
 * Adapts the search service's connector client and discovery interfaces onto the version 2
 * connector proxy. Each public method opens its own proxy client through
 * CommonServiceMethods.GetConnection and forwards its arguments to the matching proxy call, mostly
 * the ones suffixed 2. Crawl position travels in a SyncToken, which is decoded to a
 * SyncTokenDataConnector2 holding a page number and a last-modified cutoff. The private Crawl
 * sends both to the connector, and CreateCrawlReturn builds the next token from the connector's
 * reply. A full crawl's first page also returns the token that seeds
 * GetAdditionalChangesFirstPage, while the incremental and additional-changes passes have no
 * second page here because their next-page methods throw NotSupportedException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using DorbeRex.Search.Logging;
using DorbeRex.Search.Common;
using DorbeRex.Search.DataAccess;
using DorbeRex.Search.Service.Interfaces;
using DorbeRex.Search.Service.Interfaces.Contracts;
using DataConnector2 = DorbeRex.Search.Service.Interfaces.V2.ConnectorProxy;

namespace DorbeRex.Search.Service.WebClients
{
    /// <summary>
    /// Holds no connection between calls; every method builds a fresh proxy client, so the only
    /// state shared across calls is the two timeouts and the legacy parameters fixed in the
    /// constructor.
    /// </summary>
    internal class DataConnector2Adapter : IConnectorClient, IConnectorDiscoveryClient

    {
        /// <summary>
        /// Timeout for crawl pages, item fetches, log collection, discovery and troubleshooting
        /// calls; only this timeout can be overridden through the constructor.
        /// </summary>
        private readonly int _connectorServiceTimeout;
        /// <summary>
        /// Timeout for security checks, user and group listing, datastore listing, security changes
        /// and the security-sync notice; it always comes from CommonServiceMethods and ignores the
        /// constructor argument.
        /// </summary>
        private readonly int _connectorServiceJobsTimeout;
        /// <summary>
        /// Only MaxReturns is read, as the item cap for full-crawl pages and for security-change
        /// requests.
        /// </summary>
        private readonly ConnectorLegacyParameters _legacyParameters;

        public DataConnector2Adapter(ConnectorLegacyParameters legacyParameters, int? timeout = null)
        {
            // A null timeout falls back to the configured connector timeout; a supplied value
            // replaces only this timeout, not the jobs timeout.
            _connectorServiceTimeout = timeout ?? CommonServiceMethods.GetConnectorServiceTimeout();
            _connectorServiceJobsTimeout = CommonServiceMethods.GetConnectorServiceJobsTimeout();
           
            // With no legacy parameters given, full crawls and security-change requests ask for at
            // most 20000 items per call.
            _legacyParameters = legacyParameters ?? new ConnectorLegacyParameters
                                         {
                                             MaxReturns = 20000
                                         };
        }

        public SecurityItemReturn CheckSecurity(ConnectionInfo connInfo, CustomPair[] customPair, SecurityItem[] securityItem,
                                                string username, string[] userids, CommonRequestParameters commonRequestParameters, DiscoveryInfo discInfo,
                                                ConnectionItem connectionItem, ServiceAdditionalConnectionFields additionalFields)
        {
            // discInfo is not used; the connection is built from connectionItem and
            // additionalFields with the jobs timeout.
            var client = CommonServiceMethods.GetConnection<DataConnector2, ConnectionItem>(connectionItem, additionalFields,
                                          _connectorServiceJobsTimeout);
            return client.CheckSecurity2(connInfo, customPair, securityItem, username, userids, GetTraceLevel(commonRequestParameters.TraceLevel));
        }

        public byte[] CollectConnectorLogs(DateTime startDate, DateTime endDate, DiscoveryInfo discInfo, WsConnectionItem connectionItem)
        {
            // The additional connection fields are looked up from the connection item here instead
            // of being passed in by the caller.
            var client = CommonServiceMethods.GetConnection<DataConnector2, ConnectionItem>(connectionItem,
                                          ServiceSource.GetAdditionalConnectionFields(connectionItem), _connectorServiceTimeout);
            return client.CollectConnectorLogs2(startDate, endDate);
        }

        private CrawlReturn Crawl(ConnectionInfo connInfo, CustomPair[] connectionParams, DataStoreInfo dataStoreInfo, string folderSubId,
                                     DataStoreTypeFilter datastoreTypeFilter, string customContentFilter, string[] allowedCrawlExtensions, SyncToken syncToken, bool isIncremental,
                                     int maxReturns, int maxFileSize, int currentCrawlID, int contentSourceId, string crawler, TraceLevel traceLevel,
                                     ConnectionItem connectionItem, ServiceAdditionalConnectionFields additionalFields)
        {
            // Decodes the paging state: LastModified is the change cutoff sent to the connector
            // and Page is the page index, which starts at 0 on a first page.
            var input = SyncTokenUtils.SyncTokenToSyncTokenDataConnector2(syncToken);
            var lastModified = input.LastModified;
            // Incremental requests always start at page 0 whatever the token holds; full crawls
            // resume from the token's page, so a token with Page 3 sends page 3.
            int page = isIncremental ? 0 : input.Page;
            
            // The page is sent twice: as an SPWPAGE connection parameter appended to a copy, which
            // leaves the caller's array unchanged, and as the page argument of Crawl2.
            var newConnectionParams = new List<CustomPair>(connectionParams);
            newConnectionParams.Add(new StringPair {Key = "SPWPAGE", Value = page.ToString()});
            connectionParams = newConnectionParams.ToArray();

            var client = CommonServiceMethods.GetConnection<DataConnector2, ConnectionItem>(connectionItem, additionalFields,
                                          _connectorServiceTimeout);
            
            // Rebuilds each pair, including the StringPair just added, as a plain CustomPair from
            // its key and value before it reaches the proxy.
            var customPair = connectionParams.Select(pair => new CustomPair(pair.GetKey(), pair.GetValue())).ToArray();

            // lastModified and page come from the decoded token, while maxReturns and
            // isIncremental come from the calling method.
            var returnValue = client.Crawl2(connInfo, customPair, dataStoreInfo, folderSubId, datastoreTypeFilter, customContentFilter, allowedCrawlExtensions, lastModified,
                                                     isIncremental, maxReturns, maxFileSize, currentCrawlID, contentSourceId, crawler, page, traceLevel);

            return returnValue;
        }

        public FullCrawlFirstPageReturn FullCrawlFirstPage(CrawlRequestDetails crawlRequestDetails, CrawlRequestFilters crawlRequestFilters,
                                                         CommonRequestParameters commonRequestParameters, ConnectionItem connectionItem, ServiceAdditionalConnectionFields additionalFields)
        {
            // The crawl itself starts at page 0 and uses the caller's LastUpdateFilter as its
            // cutoff.
            var deltaSyncToken = SyncTokenUtils.SyncTokenDataConnector2ToSyncToken(new SyncTokenDataConnector2 { Page = 0, LastModified = crawlRequestFilters.LastUpdateFilter });
            // Captured before the crawl runs and returned as AdditionalChangesFirstSyncToken, so
            // an additional-changes pass started from it asks for changes since the moment this
            // full crawl began.
            var syncToken = SyncTokenUtils.SyncTokenDataConnector2ToSyncToken(new SyncTokenDataConnector2 { Page = 0, LastModified = DateTime.Now.ToUniversalTime() });
            var returnValue = Crawl(crawlRequestDetails.Connection, crawlRequestDetails.CustomParameters, crawlRequestDetails.DataStore,
                                         crawlRequestDetails.FolderSubId, crawlRequestFilters.DataStoreTypeFilter, crawlRequestFilters.CustomFilter, crawlRequestFilters.AllowedExtensions,
                                         deltaSyncToken, false, _legacyParameters.MaxReturns, crawlRequestFilters.MaxFileSize, crawlRequestDetails.CrawlId,
                                         crawlRequestDetails.ContentSourceId, crawlRequestDetails.Crawler, GetTraceLevel(commonRequestParameters.TraceLevel), connectionItem, additionalFields);
            // NextSyncToken takes its cutoff from the connector's lastUpdateDate and its page from
            // deltaSyncToken: 0 becomes 1 when more items exist, otherwise it stays 0.
            return CreateFirstPageCrawlReturn(returnValue, deltaSyncToken, syncToken);
        }

        public CrawlReturn3 FullCrawlNextPage(CrawlRequestDetails crawlRequestDetails, CrawlRequestFilters crawlRequestFilters,
                                                         CommonRequestParameters commonRequestParameters, SyncToken syncToken, ConnectionItem connectionItem, ServiceAdditionalConnectionFields additionalFields)
        {
            // The page and cutoff come entirely from the token returned by the previous full-crawl
            // page.
            var returnValue = Crawl(crawlRequestDetails.Connection, crawlRequestDetails.CustomParameters, crawlRequestDetails.DataStore,
                                        crawlRequestDetails.FolderSubId, crawlRequestFilters.DataStoreTypeFilter, crawlRequestFilters.CustomFilter, crawlRequestFilters.AllowedExtensions,
                                        syncToken, false, _legacyParameters.MaxReturns, crawlRequestFilters.MaxFileSize, crawlRequestDetails.CrawlId,
                                        crawlRequestDetails.ContentSourceId, crawlRequestDetails.Crawler, GetTraceLevel(commonRequestParameters.TraceLevel), connectionItem, additionalFields);
            // The incoming token is the base for page arithmetic, so the returned token's page is
            // this token's page plus one when more items exist.
            return CreateCrawlReturn<CrawlReturn3>(returnValue, syncToken);
        }

        public CrawlReturn3 IncrementalCrawlFirstPage(CrawlRequestDetails crawlRequestDetails, CrawlRequestFilters crawlRequestFilters,
                                                         CommonRequestParameters commonRequestParameters, SyncToken deltaSyncToken, ConnectionItem connectionItem, ServiceAdditionalConnectionFields additionalFields)
        {
            // Incremental mode forces page 0 inside Crawl and lifts the item cap to int.MaxValue,
            // so the connector is asked for every change since the token's cutoff in one response.
            var returnValue = Crawl(crawlRequestDetails.Connection, crawlRequestDetails.CustomParameters, crawlRequestDetails.DataStore,
                                         crawlRequestDetails.FolderSubId, crawlRequestFilters.DataStoreTypeFilter, crawlRequestFilters.CustomFilter, crawlRequestFilters.AllowedExtensions,
                                         deltaSyncToken, true, int.MaxValue, crawlRequestFilters.MaxFileSize, crawlRequestDetails.CrawlId,
                                         crawlRequestDetails.ContentSourceId, crawlRequestDetails.Crawler, GetTraceLevel(commonRequestParameters.TraceLevel), connectionItem, additionalFields);
            return CreateCrawlReturn<CrawlReturn3>(returnValue, deltaSyncToken);
        }

        public CrawlReturn3 IncrementalCrawlNextPage(CrawlRequestDetails crawlRequestDetails, CrawlRequestFilters crawlRequestFilters,
                                                         CommonRequestParameters commonRequestParameters, SyncToken pageSyncToken, 
                                                         ConnectionItem connectionItem, ServiceAdditionalConnectionFields additionalFields)
        {
            // Incremental crawls have no second page through this adapter; any call here throws.
            throw new NotSupportedException();
        }

        public DiscoveryInfo Describe(string url, NetworkCredential credentials,
                                                   AuthenticationMode authenticationMode)
        {
            // Discovery works from a URL, credentials and an authentication mode alone, so it uses
            // the address-based GetConnection overload with the general timeout.
            var client = CommonServiceMethods.GetConnection<DataConnector2>(url, credentials, authenticationMode, _connectorServiceTimeout);
            return client.Describe();
        }

        public bool EnableTroubleshooting(DiscoveryInfo discInfo, ConnectionItem connectionItem)
        {
            // Troubleshooting toggles use the general connector timeout and derive the additional
            // fields from the connection item.
            var client = CommonServiceMethods.GetConnection<DataConnector2, ConnectionItem>(connectionItem,
                                          ServiceSource.GetAdditionalConnectionFields(connectionItem),
                                          _connectorServiceTimeout);
            return client.EnableTroubleshooting2();
        }

        public DataStoreInfoReturn GetAvailableDatastores(ConnectionInfo connInfo, CustomPair[] customPair, string filter1,
                                                                 string filter2, string filter3, string templateService, bool loadTemplates, CommonRequestParameters commonRequestParameters,
                                                                 DiscoveryInfo discInfo, ConnectionItem connectionItem, ServiceAdditionalConnectionFields additionalFields)
        {
            var client = CommonServiceMethods.GetConnection<DataConnector2, ConnectionItem>(connectionItem, additionalFields,
                                          _connectorServiceJobsTimeout);
            // Rebuilds each pair as a plain CustomPair from its key and value, as Crawl and
            // ItemData also do.
            var customPair2 = customPair.Select(pair => new CustomPair(pair.GetKey(), pair.GetValue())).ToArray();
            return client.GetAvailableDatastores2(connInfo, customPair2, filter1, filter2, filter3, templateService, loadTemplates, GetTraceLevel(commonRequestParameters.TraceLevel));
        }

        public bool DisableTroubleshooting(DiscoveryInfo discInfo, ConnectionItem connectionItem)
        {
            var client = CommonServiceMethods.GetConnection<DataConnector2, ConnectionItem>(connectionItem,
                                          ServiceSource.GetAdditionalConnectionFields(connectionItem),
                                          _connectorServiceTimeout);
            return client.DisableTroubleshooting2();
        }

        public DataStoreTypeReturn GetDatastoreTypes(ConnectionInfo connInfo, CustomPair[] customPair, DataStoreInfo dataStoreInfo,
                                                                    CommonRequestParameters commonRequestParameters, DiscoveryInfo discInfo,
                                                                    ConnectionItem connectionItem)
        {
            // Like CollectConnectorLogs, this derives the additional fields from the connection
            // item, but it connects with the jobs timeout.
            var client = CommonServiceMethods.GetConnection<DataConnector2, ConnectionItem>(connectionItem,
                                          ServiceSource.GetAdditionalConnectionFields(connectionItem), _connectorServiceJobsTimeout);
            var customPair2 = customPair.Select(pair => new CustomPair(pair.GetKey(), pair.GetValue())).ToArray();
            return client.GetDatastoreTypes2(connInfo, customPair2.ToArray(), dataStoreInfo, GetTraceLevel(commonRequestParameters.TraceLevel));
        }

        public SystemIdentityInfoReturn GetGroups(ConnectionInfo connInfo, CustomPair[] customPair, string additionalColumns,
                                                  CommonRequestParameters commonRequestParameters, DiscoveryInfo discInfo, ConnectionItem connectionItem, ServiceAdditionalConnectionFields additionalFields)
        {
            var client = CommonServiceMethods.GetConnection<DataConnector2, ConnectionItem>(connectionItem, additionalFields,
                                          _connectorServiceJobsTimeout);
            // The custom pairs go to the proxy as given, unlike the crawl, item and datastore
            // calls, which rebuild each pair first.
            return client.GetGroups2(connInfo, customPair, additionalColumns, GetTraceLevel(commonRequestParameters.TraceLevel));
        }

        public StringArrayReturn GetGroupsGroups(ConnectionInfo connInfo, CustomPair[] customPair, string groupId,
                                                 CommonRequestParameters commonRequestParameters, DiscoveryInfo discInfo, ConnectionItem connectionItem, ServiceAdditionalConnectionFields additionalFields)
        {
            var client = CommonServiceMethods.GetConnection<DataConnector2, ConnectionItem>(connectionItem, additionalFields,
                                          _connectorServiceJobsTimeout);
            return client.GetGroupsGroups2(connInfo, customPair, groupId, GetTraceLevel(commonRequestParameters.TraceLevel));
        }

        public StringArrayReturn GetGroupUsers(ConnectionInfo connInfo, CustomPair[] customPair, string groupId,
                                               CommonRequestParameters commonRequestParameters, DiscoveryInfo discInfo, ConnectionItem connectionItem, ServiceAdditionalConnectionFields additionalFields)
        {
            var client = CommonServiceMethods.GetConnection<DataConnector2, ConnectionItem>(connectionItem, additionalFields,
                                          _connectorServiceJobsTimeout);
            return client.GetGroupsUsers2(connInfo, customPair, groupId, GetTraceLevel(commonRequestParameters.TraceLevel));
        }

        public CrawlReturn3 GetAdditionalChangesFirstPage(CrawlRequestDetails crawlRequestDetails,
                                                                               AdditionalChangesRequestFilters additionalChangesRequestFilters,
                                                                               CommonRequestParameters commonRequestParameters,
                                                                               SyncToken deltaSyncToken, ConnectionItem connectionItem, ServiceAdditionalConnectionFields additionalFields)
        {
            // Taken before the connector call, so changes made while the request runs fall after
            // the next cutoff and are asked for again on the following pass.
            var now = DateTime.Now.ToUniversalTime();

            // With an empty token, the cutoff falls back to the previous crawl's start time, at
            // page 0.
            if (deltaSyncToken == SyncToken.Empty)
            {
                DateTime lastUpdateDate = crawlRequestDetails.PreviousCrawlStartTime;
                deltaSyncToken = SyncTokenUtils.SyncTokenDataConnector2ToSyncToken(new SyncTokenDataConnector2
                                                                                        {
                                                                                            LastModified = lastUpdateDate,
                                                                                            Page = 0
                                                                                        }
                                                                                   );
            }

            // Only the cutoff is sent to the connector; the token's page is not passed to
            // GetSecurityChanges.
            var tokenLastModified = SyncTokenUtils.SyncTokenToSyncTokenDataConnector2(deltaSyncToken).LastModified;
            var client = CommonServiceMethods.GetConnection<DataConnector2, ConnectionItem>(connectionItem, additionalFields,
                                          _connectorServiceJobsTimeout);
            var customPair = crawlRequestDetails.CustomParameters.Select(pair => new CustomPair(pair.GetKey(), pair.GetValue())).ToArray();
            // This asks the connector for security changes rather than crawling content, capped by
            // the legacy MaxReturns and using the jobs timeout.
            var returnValue = client.GetSecurityChanges(crawlRequestDetails.Connection, customPair, crawlRequestDetails.FolderSubId,
                                          crawlRequestDetails.DataStore, additionalChangesRequestFilters.DataStoreTypeFilter, additionalChangesRequestFilters.CustomFilter,
                                          tokenLastModified, _legacyParameters.MaxReturns, crawlRequestDetails.CrawlId, crawlRequestDetails.ContentSourceId,
                                          crawlRequestDetails.Crawler, GetTraceLevel(commonRequestParameters.TraceLevel));
            // The connector's own moreExist is overwritten, so the next token always has page 0;
            // the call is treated as a single page, which matches the next-page method throwing
            // NotSupportedException. The request start time becomes the next cutoff only when no
            // more changes exist; otherwise the connector's lastUpdateDate is kept so the next run
            // continues from there.
            if (!returnValue.moreExist)
            {
                returnValue.lastUpdateDate = now;
            }
            returnValue.moreExist = false;
            // With moreExist cleared, CreateCrawlReturn yields MoreExist false; for example a
            // reply with lastUpdateDate T and moreExist true gives a next token of cutoff T at
            // page 0.
            return CreateCrawlReturn<CrawlReturn3>(returnValue, deltaSyncToken);
        }

        public CrawlReturn3 GetAdditionalChangesNextPage(CrawlRequestDetails crawlRequestDetails,
                                             AdditionalChangesRequestFilters additionalChangesRequestFilters,
                                             CommonRequestParameters commonRequestParameters,
                                             SyncToken pageSyncToken, ConnectionItem connectionItem, ServiceAdditionalConnectionFields additionalFields)
        {
            // The additional-changes pass is one request in this adapter, so a next-page call
            // always throws.
            throw new NotSupportedException();
        }

        public SystemIdentityInfoReturn GetUsers(ConnectionInfo connInfo, CustomPair[] customPair, string additionalColumns, 
                                                 CommonRequestParameters commonRequestParameters, DiscoveryInfo discInfo, ConnectionItem connectionItem, ServiceAdditionalConnectionFields additionalFields)
        {
            var client = CommonServiceMethods.GetConnection<DataConnector2, ConnectionItem>(connectionItem, additionalFields,
                                          _connectorServiceJobsTimeout);
            return client.GetUsers2(connInfo, customPair, additionalColumns, GetTraceLevel(commonRequestParameters.TraceLevel));
        }

        public WebServiceInfo GetWebServices(string url, NetworkCredential credentials,
                                                                   AuthenticationMode authenticationMode, DiscoveryInfo discInfo, CommonRequestParameters commonRequestParameters)
        {
            // Like Describe, this connects by URL with the general timeout rather than through a
            // ConnectionItem.
            var client = CommonServiceMethods.GetConnection<DataConnector2>(url, credentials, authenticationMode, _connectorServiceTimeout);
            return client.GetWebServices(GetTraceLevel(commonRequestParameters.TraceLevel));
        }

        public ItemReturn ItemData(ConnectionInfo connInfo, CustomPair[] connectionParams, CustomPair[] contentParams, string id,
                                   string subid, string folderSubId, DataStoreInfo dataStoreInfo, DataStoreTypeFilter dataStoreTypeFilter,
                                   int maxFileSize, List<string> allowedCrawlExtensions, DateTime lastUpdateDate, bool isIncremental,
                                   int currentCrawlID, int contentSourceId, string crawler, FetchTypeFlags fetchType,
                                   CommonRequestParameters commonRequestParameters, DiscoveryInfo discInfo, ConnectionItem connectionItem,
                                   ServiceAdditionalConnectionFields additionalFields)
        {
            var client = CommonServiceMethods.GetConnection<DataConnector2, ConnectionItem>(connectionItem, additionalFields,
                                          _connectorServiceTimeout);

            // A list is built so the FetchMode pair can be appended after the caller's connection
            // parameters.
            var customPair = connectionParams.Select(pair => new CustomPair(pair.GetKey(), pair.GetValue())).ToList();

            // FetchMode carries the enum's text form, while the three flags tested below are also
            // passed as separate booleans.
            customPair.Add(new CustomPair("FetchMode", fetchType.ToString()));

            // HasFlag tests each bit on its own, so a fetchType combining Security and Metadata
            // sends true, true, false for security, metadata and raw data; allowedCrawlExtensions
            // must not be null because ToArray is called on it directly.
            return client.ItemData2(connInfo, customPair.ToArray(),
                               id, subid, folderSubId, dataStoreInfo, dataStoreTypeFilter, null, maxFileSize,
                               allowedCrawlExtensions.ToArray(), lastUpdateDate, isIncremental, currentCrawlID,
                               contentSourceId, crawler, fetchType.HasFlag(FetchTypeFlags.Security), fetchType.HasFlag(FetchTypeFlags.Metadata), fetchType.HasFlag(FetchTypeFlags.RawData),
                               GetTraceLevel(commonRequestParameters.TraceLevel));
        }

        public ReturnInterface SecuritySyncComplete(ConnectionInfo connInfo, CommonRequestParameters commonRequestParameters, DiscoveryInfo discInfo, ConnectionItem connectionItem, ServiceAdditionalConnectionFields additionalFields)
        {
            // The security-sync notice uses the jobs timeout and sends only the connection info
            // and trace level.
            var client = CommonServiceMethods.GetConnection<DataConnector2, ConnectionItem>(connectionItem, additionalFields,
                                          _connectorServiceJobsTimeout);

            return client.SecuritySyncComplete(connInfo, GetTraceLevel(commonRequestParameters.TraceLevel));
        }

        /// <summary>
        /// Connector tracing has two levels here: Debug, All and Info map to Trace, and Error,
        /// Warning and Fatal map to Error. Any other LogLevel value throws
        /// InvalidOperationException while the proxy call's arguments are evaluated, so that proxy
        /// method is never called.
        /// </summary>
        private TraceLevel GetTraceLevel(LogLevel logLevel)
        {
            switch (logLevel)
            {
                case LogLevel.Debug:
                case LogLevel.All:
                    return TraceLevel.Trace;
                // Info is grouped with the verbose levels, so an Info request gets full connector
                // tracing.
                case LogLevel.Info:
                    return TraceLevel.Trace;
                case LogLevel.Error:
                case LogLevel.Warning:
                case LogLevel.Fatal:
                    return TraceLevel.Error;
                default:
                    throw new InvalidOperationException("Invalid trace level");
            }
        }

        /// <summary>
        /// Wraps CreateCrawlReturn and adds the token the caller can use to begin the
        /// additional-changes pass after the full crawl.
        /// </summary>
        private FullCrawlFirstPageReturn CreateFirstPageCrawlReturn(CrawlReturn crawlReturn, SyncToken syncToken, SyncToken nextSyncToken)
        {
            var fullCrawlReturn = CreateCrawlReturn<FullCrawlFirstPageReturn>(crawlReturn, syncToken);

            fullCrawlReturn.AdditionalChangesFirstSyncToken = nextSyncToken;

            return fullCrawlReturn;
        }

        /// <summary>
        /// The constraint lets FullCrawlFirstPageReturn reuse this builder, since it is a
        /// CrawlReturn3 with a parameterless constructor.
        /// </summary>
        private T CreateCrawlReturn<T>(CrawlReturn crawlReturn, SyncToken syncToken) where T : CrawlReturn3, new()
        {
            // The incoming token is decoded only to read its page number; its cutoff is replaced
            // by the connector's lastUpdateDate.
            var inputToken = SyncTokenUtils.SyncTokenToSyncTokenDataConnector2(syncToken);

            // Page advances by one while the connector reports more items, so 2 becomes 3, and
            // drops to 0 once it reports none, so the next request starts from the first page with
            // the new cutoff.
            var outputToken = new SyncTokenDataConnector2
            {
                LastModified = crawlReturn.lastUpdateDate,
                Page = crawlReturn.moreExist ? ++inputToken.Page : 0
            };

            // ErrorDetails is set only when the connector's error flag is true, built from its
            // message; otherwise it is null whatever errorMsg holds.
            var returnValue = new T
                                  {
                                      ErrorDetails = crawlReturn.error ? new CrawlErrorDetails(crawlReturn.errorMsg, true) : null,
                                      FolderDeleted = crawlReturn.folderDeleted,
                                      Items = crawlReturn.items,
                                      MoreExist = crawlReturn.moreExist,
                                      NextSyncToken = SyncTokenUtils.SyncTokenDataConnector2ToSyncToken(outputToken),
                                      TraceInfo = crawlReturn.traceInfo
                                  };
            return returnValue;
        }
    }
}
