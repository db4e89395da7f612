/*
 * Declares what a connector client must offer on top of the Describe call it inherits from
 * IConnectorDiscoveryClient: security checks, paged crawling, datastore and identity lookup, item
 * fetching, web service listing, log collection and troubleshooting switches. Most members take a
 * DiscoveryInfo and a ConnectionItem alongside the service-level Interfaces types, so a caller
 * needs a discovery result and a connection record before calling them. Crawl members come in
 * first-page and next-page pairs, and each next-page member takes a SyncToken argument.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Web.Services;
using DorbeRex.Search.DataAccess;

namespace DorbeRex.Search.Service
{
    /// <summary>
    /// Common interface for connector clients
    /// </summary>
    public interface IConnectorClient : IConnectorDiscoveryClient
    {
        /// <summary>
        /// Takes a single username together with an array of userids and the whole SecurityItem
        /// array, and answers with one SecurityItemReturn for the batch rather than one result per
        /// item.
        /// </summary>
        Interfaces.SecurityItemReturn CheckSecurity(Interfaces.ConnectionInfo connInfo, Interfaces.CustomPair[] customPair, Interfaces.SecurityItem[] securityItem, string username, string[] userids, Interfaces.CommonRequestParameters commonRequestParameters, Interfaces.DiscoveryInfo discInfo, ConnectionItem connectionItem, ServiceAdditionalConnectionFields additionalFields);
        /// <summary>
        /// Starts a full crawl; unlike the other crawl members it takes no SyncToken and returns
        /// its own FullCrawlFirstPageReturn type instead of CrawlReturn3.
        /// </summary>
        Interfaces.FullCrawlFirstPageReturn FullCrawlFirstPage(Interfaces.CrawlRequestDetails crawlRequestDetails, Interfaces.CrawlRequestFilters crawlRequestFilters, Interfaces.CommonRequestParameters commonRequestParameters, ConnectionItem connectionItem, ServiceAdditionalConnectionFields additionalFields);
        /// <summary>
        /// Continues a full crawl from a caller-supplied pageSyncToken and returns CrawlReturn3,
        /// the result type shared with the incremental and additional-changes members.
        /// </summary>
        Interfaces.CrawlReturn3 FullCrawlNextPage(Interfaces.CrawlRequestDetails crawlRequestDetails, Interfaces.CrawlRequestFilters crawlRequestFilters, Interfaces.CommonRequestParameters commonRequestParameters, Interfaces.SyncToken pageSyncToken, ConnectionItem connectionItem, ServiceAdditionalConnectionFields additionalFields);
        /// <summary>
        /// Unlike FullCrawlFirstPage, the incremental first page already needs a deltaSyncToken, so
        /// an incremental run cannot begin without a token in hand.
        /// </summary>
        Interfaces.CrawlReturn3 IncrementalCrawlFirstPage(Interfaces.CrawlRequestDetails crawlRequestDetails, Interfaces.CrawlRequestFilters crawlRequestFilters, Interfaces.CommonRequestParameters commonRequestParameters, Interfaces.SyncToken deltaSyncToken, ConnectionItem connectionItem, ServiceAdditionalConnectionFields additionalFields);
        /// <summary>
        /// Takes a pageSyncToken rather than the deltaSyncToken used by its first page, so callers
        /// must keep the two kinds of token apart.
        /// </summary>
        Interfaces.CrawlReturn3 IncrementalCrawlNextPage(Interfaces.CrawlRequestDetails crawlRequestDetails, Interfaces.CrawlRequestFilters crawlRequestFilters, Interfaces.CommonRequestParameters commonRequestParameters, Interfaces.SyncToken pageSyncToken, ConnectionItem connectionItem, ServiceAdditionalConnectionFields additionalFields);
        /// <summary>
        /// Same shape as IncrementalCrawlFirstPage except that AdditionalChangesRequestFilters
        /// replaces CrawlRequestFilters.
        /// </summary>
        Interfaces.CrawlReturn3 GetAdditionalChangesFirstPage(Interfaces.CrawlRequestDetails crawlRequestDetails, Interfaces.AdditionalChangesRequestFilters additionalChangesRequestFilters, Interfaces.CommonRequestParameters commonRequestParameters, Interfaces.SyncToken deltaSyncToken, ConnectionItem connectionItem, ServiceAdditionalConnectionFields additionalFields);
        Interfaces.CrawlReturn3 GetAdditionalChangesNextPage(Interfaces.CrawlRequestDetails crawlRequestDetails, Interfaces.AdditionalChangesRequestFilters additionalChangesRequestFilters, Interfaces.CommonRequestParameters commonRequestParameters, Interfaces.SyncToken pageSyncToken, ConnectionItem connectionItem, ServiceAdditionalConnectionFields additionalFields);
        /// <summary>
        /// The three filter strings, templateService and loadTemplates reappear in
        /// IDatasetFacade.GetDatastores, which drops the CustomPair array and takes a TraceLevel in
        /// place of CommonRequestParameters.
        /// </summary>
        Interfaces.DataStoreInfoReturn GetAvailableDatastores(Interfaces.ConnectionInfo connInfo, Interfaces.CustomPair[] customPair, string filter1, string filter2, string filter3, string templateService, bool loadTemplates, Interfaces.CommonRequestParameters commonRequestParameters, Interfaces.DiscoveryInfo discInfo, ConnectionItem connectionItem, ServiceAdditionalConnectionFields additionalFields);
        /// <summary>
        /// Narrows by a single DataStoreInfo and, unlike the lookup members around it, takes no
        /// ServiceAdditionalConnectionFields.
        /// </summary>
        Interfaces.DataStoreTypeReturn GetDatastoreTypes(Interfaces.ConnectionInfo connInfo, Interfaces.CustomPair[] customPair, Interfaces.DataStoreInfo dataStoreInfo, Interfaces.CommonRequestParameters commonRequestParameters, Interfaces.DiscoveryInfo discInfo, ConnectionItem connectionItem);
        /// <summary>
        /// GetGroups and GetUsers share one parameter list; additionalColumns is a single string
        /// rather than an array.
        /// </summary>
        Interfaces.SystemIdentityInfoReturn GetGroups(Interfaces.ConnectionInfo connInfo, Interfaces.CustomPair[] customPair, string additionalColumns, Interfaces.CommonRequestParameters commonRequestParameters, Interfaces.DiscoveryInfo discInfo, ConnectionItem connectionItem, ServiceAdditionalConnectionFields additionalFields);
        /// <summary>
        /// GetGroupsGroups and GetGroupUsers both take one groupId and return a StringArrayReturn,
        /// so listing members of several groups takes one call per group.
        /// </summary>
        Interfaces.StringArrayReturn GetGroupsGroups(Interfaces.ConnectionInfo connInfo, Interfaces.CustomPair[] customPair, string groupId, Interfaces.CommonRequestParameters commonRequestParameters, Interfaces.DiscoveryInfo discInfo, ConnectionItem connectionItem, ServiceAdditionalConnectionFields additionalFields);
        Interfaces.StringArrayReturn GetGroupUsers(Interfaces.ConnectionInfo connInfo, Interfaces.CustomPair[] customPair, string groupId, Interfaces.CommonRequestParameters commonRequestParameters, Interfaces.DiscoveryInfo discInfo, ConnectionItem connectionItem, ServiceAdditionalConnectionFields additionalFields);
        Interfaces.SystemIdentityInfoReturn GetUsers(Interfaces.ConnectionInfo connInfo, Interfaces.CustomPair[] customPair, string additionalColumns, Interfaces.CommonRequestParameters commonRequestParameters, Interfaces.DiscoveryInfo discInfo, ConnectionItem connectionItem, ServiceAdditionalConnectionFields additionalFields);
        /// <summary>
        /// Works from a raw url, NetworkCredential and AuthenticationMode like the inherited
        /// Describe and needs no ConnectionItem.
        /// </summary>
        Interfaces.WebServiceInfo GetWebServices(string url, NetworkCredential credentials, AuthenticationMode authenticationMode, Interfaces.DiscoveryInfo discInfo, Interfaces.CommonRequestParameters commonRequestParameters);
        /// <summary>
        /// connectionParams and contentParams are separate CustomPair arrays, and id, subid and
        /// folderSubId together name the item; size limit, allowed extensions, last update date,
        /// incremental flag and fetchType all travel with every single fetch.
        /// </summary>
        Interfaces.ItemReturn ItemData(Interfaces.ConnectionInfo connInfo, Interfaces.CustomPair[] connectionParams, Interfaces.CustomPair[] contentParams, string id, string subid, string folderSubId, Interfaces.DataStoreInfo dataStoreInfo, Interfaces.DataStoreTypeFilter dataStoreTypeFilter, int maxFileSize, List<string> allowedCrawlExtensions, DateTime lastUpdateDate, bool isIncremental, int currentCrawlID, int contentSourceId, string crawler, Interfaces.FetchTypeFlags fetchType, Interfaces.CommonRequestParameters commonRequestParameters, Interfaces.DiscoveryInfo discInfo, ConnectionItem connectionItem, ServiceAdditionalConnectionFields additionalFields);
        /// <summary>
        /// Carries only connection and discovery context, with no security items, and returns the
        /// plain ReturnInterface.
        /// </summary>
        Interfaces.ReturnInterface SecuritySyncComplete(Interfaces.ConnectionInfo connInfo, Interfaces.CommonRequestParameters commonRequestParameters, Interfaces.DiscoveryInfo discInfo, ConnectionItem connectionItem, ServiceAdditionalConnectionFields additionalFields);
        /// <summary>
        /// The only member here typed to WsConnectionItem instead of ConnectionItem and the only
        /// one returning raw bytes; startDate and endDate are passed through as the requested span.
        /// </summary>
        byte[] CollectConnectorLogs(DateTime startDate, DateTime endDate, Interfaces.DiscoveryInfo discInfo, WsConnectionItem connectionItem);
        /// <summary>
        /// EnableTroubleshooting and DisableTroubleshooting take the same two arguments and report
        /// their outcome as a bool.
        /// </summary>
        bool EnableTroubleshooting(Interfaces.DiscoveryInfo discInfo, ConnectionItem connectionItem);
        bool DisableTroubleshooting(Interfaces.DiscoveryInfo discInfo, ConnectionItem connectionItem);
    }
}
