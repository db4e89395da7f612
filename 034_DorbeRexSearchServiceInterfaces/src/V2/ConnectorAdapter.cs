/*
 * Presents a V1 connector through the V2 connector interface by holding one V1 instance and
 * forwarding calls to it. Each forwarded V2 method drops the arguments V1 has no slot for: usually
 * customparams, plus paging, crawler and flag values. Crawl2 and ItemData2 are the only methods
 * that pass customparams on. GetWebServices and GetSecurityChanges throw NotSupportedException.
 * The log and troubleshooting methods return fixed values without touching the wrapped connector.
 */
using System;
using System.Diagnostics;
using System.Linq;

namespace DorbeRex.Search.Service.Interfaces.V2
{
    public class ConnectorAdapter : IConnector
    {
        /// <summary>
        /// Assigned once by the constructor and never replaced, so every forwarded call reaches the
        /// same V1 instance; the constructor does not check it for null.
        /// </summary>
        private readonly V1.IConnector _baseConnector;

        public ConnectorAdapter(V1.IConnector baseConnector)
        {
            _baseConnector = baseConnector;
        }

        public DiscoveryInfo Describe()
        {
            return _baseConnector.Describe();
        }

        public WebServiceInfo GetWebServices(TraceLevel tl)
        {
            // Nothing is called on the wrapped connector; any caller reaching this gets
            // NotSupportedException.
            throw new NotSupportedException();
        }

        public DataStoreInfoReturn GetAvailableDatastores2(ConnectionInfo conn, CustomPair[] customparams, string filter1, string filter2, string filter3,
            string templateService, bool loadTemplates, TraceLevel tl)
        {
            // customparams, templateService and loadTemplates are discarded; only the three
            // filters and the trace level reach V1.
            return _baseConnector.GetAvailableDatastores(conn, filter1, filter2, filter3, tl);
        }

        public DataStoreTypeReturn GetDatastoreTypes2(ConnectionInfo conn, CustomPair[] customparams, DataStoreInfo datastore, TraceLevel tl)
        {
            return _baseConnector.GetDatastoreTypes(conn, datastore, tl);
        }

        public CrawlReturn Crawl2(ConnectionInfo conn, CustomPair[] customparams, DataStoreInfo datastore,
            string foldersubId, DataStoreTypeFilter typefilters, string customFilter, string[] allowedExtensions, DateTime lastUpdate, bool isIncremental, int maxReturns, int maxFileSize,
            int crawlID, int contentID, string crawler, int page, TraceLevel tl)
        {
            // foldersubId, maxFileSize, contentID, crawler and page are not forwarded, and crawlID
            // moves to the last V1 position, after tl.
            return _baseConnector.Crawl(conn, customparams, datastore, typefilters, customFilter, allowedExtensions, lastUpdate, isIncremental, maxReturns, tl, crawlID);
        }

        public ItemReturn ItemData2(ConnectionInfo conn, CustomPair[] customparams, string id, string subid, string foldersubid, DataStoreInfo datastore,
            DataStoreTypeFilter typefilters, string sharePath, int maxFileSize, string[] allowedExtensions, DateTime lastUpdate, bool isIncremental, int crawlID, int contentID,
            string crawler, bool getmetadata, bool getsecurity, bool getfile, TraceLevel tl)
        {
            // The V2 foldersubid is passed in the V1 folder position. The getmetadata, getsecurity
            // and getfile flags are ignored.
            return _baseConnector.ItemData(conn, customparams, id, subid, datastore, typefilters, foldersubid, sharePath, maxFileSize, allowedExtensions, 
                lastUpdate, isIncremental, tl);
        }

        public CrawlReturn GetSecurityChanges(ConnectionInfo conn, CustomPair[] customparams, string foldersubid, DataStoreInfo datastore,
            DataStoreTypeFilter typefilters, string customFilter, DateTime lastUpdate, int maxReturns,
            int crawlID, int contentID, string crawler, TraceLevel tl)
        {
            // V1 exposes no security-change call here, so this V2 operation throws instead of
            // forwarding.
            throw new NotSupportedException();
        }

        public SystemIdentityInfoReturn GetUsers2(ConnectionInfo conn, CustomPair[] customparams, string additionalColumns,
            TraceLevel tl)
        {
            // customparams is dropped here and in the other identity and group lookups below.
            return _baseConnector.GetUsers(conn, additionalColumns, tl);
        }

        public SystemIdentityInfoReturn GetGroups2(ConnectionInfo conn, CustomPair[] customparams, string additionalColumns,
            TraceLevel tl)
        {
            return _baseConnector.GetGroups(conn, additionalColumns, tl);
        }

        public StringArrayReturn GetGroupsUsers2(ConnectionInfo conn, CustomPair[] customparams, string groupId, TraceLevel tl)
        {
            return _baseConnector.GetGroupsUsers(conn, groupId, tl);
        }

        public StringArrayReturn GetGroupsGroups2(ConnectionInfo conn, CustomPair[] customparams, string groupId, TraceLevel tl)
        {
            return _baseConnector.GetGroupsGroups(conn, groupId, tl);
        }

        public ReturnInterface SecuritySyncComplete(ConnectionInfo conn, TraceLevel tl)
        {
            return _baseConnector.SecuritySyncComplete(conn, tl);
        }

        public SecurityItemReturn CheckSecurity2(ConnectionInfo conn, CustomPair[] customparams, SecurityItem[] items,
            string username, string[] userids, TraceLevel tl)
        {
            // Only the first user id reaches V1: {"a","b"} passes "a", an empty array passes null
            // through FirstOrDefault, and a null array passes null through the ?. operator.
            return _baseConnector.CheckSecurity(conn, items, username, userids?.FirstOrDefault(), tl);
        }

        public byte[] CollectConnectorLogs2(DateTime startDate, DateTime endDate)
        {
            // Returns a new empty, non-null array whatever dates are given.
            return new byte[0];
        }

        public bool EnableTroubleshooting2()
        {
            // Always false; nothing is switched on.
            return false;
        }

        public bool DisableTroubleshooting2()
        {
            // Always false, mirroring EnableTroubleshooting2.
            return false;
        }

        public StringArrayReturn GetServers2(ConnectionInfo conn, CustomPair[] customparams, TraceLevel tl)
        {
            return _baseConnector.GetServers(conn, tl);
        }
    }
}
