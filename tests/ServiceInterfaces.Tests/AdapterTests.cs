using System;
using System.Linq;
using DorbeRex.Search.Service.Interfaces;
using Xunit;
using V4 = DorbeRex.Search.Service.Interfaces.V4;

namespace ServiceInterfaces.Tests
{
    /// <summary>A V1 connector answering Crawl and ItemData from fixed data, recording what it got.</summary>
    class V1Connector : DorbeRex.Search.Service.Interfaces.V1.IConnector
    {
        public DateTime CrawlLastUpdate; public bool CrawlIncremental; public TraceLevel Level; public string DatastoreId;
        public CrawlReturn Crawl(ConnectionInfo conn, CustomPair[] customparams, DataStoreInfo datastore, DataStoreTypeFilter typefilters, string customFilter, string[] allowedExtensions, DateTime lastUpdate, bool isIncremental, int maxReturns, TraceLevel tl, int crawlID)
        {
            CrawlLastUpdate = lastUpdate; CrawlIncremental = isIncremental; Level = tl; DatastoreId = datastore.id;
            return new CrawlReturn { moreExist = true, lastUpdateDate = new DateTime(2024, 5, 1, 0, 0, 0, DateTimeKind.Utc), items = new[] { new CrawlReturnItem { id = "1", subid = "a", extension = "pdf", isFolder = true } } };
        }
        public ItemReturn ItemData(ConnectionInfo conn, CustomPair[] customparams, string id, string subid, DataStoreInfo datastore, DataStoreTypeFilter typefilters, string datastoretypeid, string sharePath, int maxFileSize, string[] allowedExtensions, DateTime lastUpdate, bool isIncremental, TraceLevel tl)
            => new ItemReturn { title = id + subid, grantGroups = new[] { "g1" }, denyUser = new[] { "u2" }, grantUsers = new[] { "u1" }, metadata = new[] { new MetaDataValue("size", 3.0) } };
        public StringArrayReturn GetGroupsUsers(ConnectionInfo conn, string groupId, TraceLevel tl) => new StringArrayReturn { values = new[] { groupId + "-u" }, error = true, errorMsg = "partial" };
        public DiscoveryInfo Describe() => throw new NotSupportedException();
        public SystemIdentityInfoReturn GetUsers(ConnectionInfo conn, string additionalColumns, TraceLevel tl) => throw new NotSupportedException();
        public SystemIdentityInfoReturn GetGroups(ConnectionInfo conn, string additionalColumns, TraceLevel tl) => throw new NotSupportedException();
        public StringArrayReturn GetGroupsGroups(ConnectionInfo conn, string groupId, TraceLevel tl) => throw new NotSupportedException();
        public ReturnInterface SecuritySyncComplete(ConnectionInfo conn, TraceLevel tl) => throw new NotSupportedException();
        public SecurityItemReturn CheckSecurity(ConnectionInfo conn, SecurityItem[] items, string username, string userid, TraceLevel tl) => throw new NotSupportedException();
        public StringArrayReturn GetServers(ConnectionInfo conn, TraceLevel tl) => throw new NotSupportedException();
        public DataStoreInfoReturn GetAvailableDatastores(ConnectionInfo conn, string filter1, string filter2, string filter3, TraceLevel tl) => throw new NotSupportedException();
        public DataStoreTypeReturn GetDatastoreTypes(ConnectionInfo conn, DataStoreInfo datastore, TraceLevel tl) => throw new NotSupportedException();
    }

    public class AdapterTests
    {
        static AdapterTests() => Logging.Configure();

        // The chain ConnectorFactory builds for a V4 caller and a V1 connector.
        static V4.IConnector Chain(V1Connector v1) =>
            new V4.ConnectorAdapter(new DorbeRex.Search.Service.Interfaces.V3.ConnectorAdapter(new DorbeRex.Search.Service.Interfaces.V2.ConnectorAdapter(v1)));

        static readonly V4.CommonRequestParameters Warn = new V4.CommonRequestParameters { TraceLevel = DorbeRex.Search.Logging.LogLevel.Warn };

        [Fact]
        public void FullCrawlGoesDownToV1AndItsPageComesBackAsV4()
        {
            var v1 = new V1Connector();
            var details = new V4.CrawlRequestDetails { DataStore = new V4.DataStoreInfo { Id = "ds1" }, CustomParameters = new V4.CustomPair[] { new V4.StringPair("MaxReturns", "10") } };
            var filters = new V4.CrawlRequestFilters { LastUpdateFilter = new DateTime(2024, 1, 1) };

            var page = Chain(v1).FullCrawlFirstPage(details, filters, Warn, default);

            Assert.Equal(("ds1", false, TraceLevel.Warning), (v1.DatastoreId, v1.CrawlIncremental, v1.Level));
            var item = Assert.Single(page.Items);
            Assert.Equal(("1", "a", "pdf", true), (item.Id, item.SubId, item.Extension, item.IsFolder));
            Assert.True(page.MoreExist);
            Assert.Null(page.ErrorDetails);

            // The page token carries page 1 and the change date; the next page asks V1 from that date.
            Chain(v1).FullCrawlNextPage(details, filters, Warn, page.NextSyncToken, default);
            Assert.Equal(new DateTime(2024, 5, 1, 0, 0, 0, DateTimeKind.Utc), v1.CrawlLastUpdate.ToUniversalTime());
        }

        [Fact]
        public void ItemDataRebuildsPermissionsInOrderAndReturnsMetadata()
        {
            var item = Chain(new V1Connector()).ItemData(new V4.ItemDataRequestDetails { Id = "x", Subid = "y", FetchType = V4.FetchTypeFlags.Metadata }, Warn, new V4.CrawlRequestFilters());

            Assert.Equal("xy", item.Title);
            Assert.Equal(new[] { "u1:Grant:User", "u2:Deny:User", "g1:Grant:Group" }, item.Permissions.Select(p => $"{p.IdentityId}:{p.AccessType}:{p.IdentityType}"));
            Assert.Equal(3.0, Assert.Single(item.Metadata).Value);
            Assert.Equal(V4.MetaDataTypeEnum.Double, item.Metadata[0].DataType);
        }

        [Fact]
        public void ASuccessfulItemComesBackWithoutErrorDetails()
        {
            var item = Chain(new V1Connector()).ItemData(new V4.ItemDataRequestDetails { Id = "x", Subid = "y" }, Warn, new V4.CrawlRequestFilters());

            Assert.Null(item.ErrorDetails);
        }

        [Fact]
        public void ErrorFlagsAndUnsupportedCallsCrossTheVersions()
        {
            var chain = Chain(new V1Connector());
            var users = chain.GetGroupsUsers(null, null, "g", Warn, default);
            Assert.Equal(("g-u", true, "partial"), (users.Values.Single(), users.Error, users.ErrorMsg));

            Assert.Throws<NotSupportedException>(() => chain.IncrementalCrawlNextPage(new V4.CrawlRequestDetails(), new V4.CrawlRequestFilters(), Warn, V4.SyncToken.Empty, default));
            Assert.Throws<NotSupportedException>(() => chain.GetGroupsUsers(null, null, "g", new V4.CommonRequestParameters { TraceLevel = DorbeRex.Search.Logging.LogLevel.Trace }, default));
        }
    }

}
