/*
 * Declares the first-version connector contract: discovery, user and group lookups, security
 * checks, server and datastore listing, crawling and single-item retrieval; every method but
 * Describe takes a ConnectionInfo and a TraceLevel.
 */
using System;

namespace DorbeRex.Search.Service.Interfaces.V1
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
        /// additionalColumns is a single string rather than an array; GetGroups has the same shape
        /// and return type.
        /// </summary>
        SystemIdentityInfoReturn GetUsers(ConnectionInfo conn, string additionalColumns, TraceLevel tl);

        SystemIdentityInfoReturn GetGroups(ConnectionInfo conn, string additionalColumns, TraceLevel tl);

        /// <summary>
        /// Takes one groupId and returns ids as a StringArrayReturn; GetGroupsGroups has an
        /// identical signature.
        /// </summary>
        StringArrayReturn GetGroupsUsers(ConnectionInfo conn, string groupId, TraceLevel tl);

        StringArrayReturn GetGroupsGroups(ConnectionInfo conn, string groupId, TraceLevel tl);

        ReturnInterface SecuritySyncComplete(ConnectionInfo conn, TraceLevel tl);

        /// <summary>
        /// Passes both a username and one userid alongside the SecurityItem array.
        /// </summary>
        SecurityItemReturn CheckSecurity(ConnectionInfo conn, SecurityItem[] items, string username, string userid, TraceLevel tl);

        StringArrayReturn GetServers(ConnectionInfo conn, TraceLevel tl);

        DataStoreInfoReturn GetAvailableDatastores(ConnectionInfo conn, string filter1, string filter2, string filter3, TraceLevel tl);

        DataStoreTypeReturn GetDatastoreTypes(ConnectionInfo conn, DataStoreInfo datastore, TraceLevel tl);

        /// <summary>
        /// Shares its filter inputs with ItemData, but only Crawl takes maxReturns and crawlID.
        /// </summary>
        CrawlReturn Crawl(ConnectionInfo conn, CustomPair[] customparams, DataStoreInfo datastore, DataStoreTypeFilter typefilters,
            string customFilter, string[] allowedExtensions, DateTime lastUpdate, bool isIncremental, int maxReturns, TraceLevel tl, int crawlID);

        /// <summary>
        /// Identifies the item by id plus subid and adds a maxFileSize limit.
        /// </summary>
        ItemReturn ItemData(ConnectionInfo conn, CustomPair[] customparams, string id, string subid, DataStoreInfo datastore, DataStoreTypeFilter typefilters, string datastoretypeid, string sharePath, int maxFileSize, string[] allowedExtensions, DateTime lastUpdate, bool isIncremental, TraceLevel tl);
    }
}
