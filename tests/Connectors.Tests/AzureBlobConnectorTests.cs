using System.Linq;
using System.Text;
using System.Threading;
using ConnectorFactory = DorbeRex.Search.Service.Interfaces.ConnectorFactory;
using DorbeRex.Search.Service.Interfaces.V4;
using Xunit;

namespace Connectors.Tests
{
	/// <summary>
	/// The Azure Blob connector site (004) as .ci/run starts it (run/azure-blob-connector.sh), driven
	/// over SOAP through ConnectorFactory's V4 proxy: blobs in azurite, the sample data of the login,
	/// management and Graph stand-ins (stubs/AzureLogin, stubs/AzureManagement, stubs/GraphApi).
	/// </summary>
	public class AzureBlobConnectorTests
	{
		static readonly CommonRequestParameters Common = new CommonRequestParameters { TraceLevel = DorbeRex.Search.Logging.LogLevel.Info };
		static readonly ConnectionInfo Conn = new ConnectionInfo
		{
			ConnectionId = 4,
			Account = "CN=RallaRen Azure Blob Connector",
			Password = "3b9d8c7e-1a2b-4c3d-8e9f-0a1b2c3d4e5f",
			CustomParam = "/subscriptions/11111111-2222-3333-4444-555555555555/resourceGroups/search/providers/Microsoft.Storage/storageAccounts/devstoreaccount1",
			CustomParam2 = "contoso.onmicrosoft.com",
			CustomParam3 = "customfield1",
		};
		static readonly CrawlRequestFilters Filters = new CrawlRequestFilters { DataStoreTypeFilter = new DataStoreTypeFilter() };
		static AzureBlobConnectorTests() => Logging.Configure();
		static IConnector Connector => ConnectorFactory.CreateConnector<IConnector>("http://127.0.0.1:8004/DataConnector.asmx");
		static readonly int Run = new System.Random().Next(1000, 1 << 30);
		static CrawlRequestDetails Crawl(string store, int contentId) => new CrawlRequestDetails
		{
			Connection = Conn, DataStore = new DataStoreInfo { Id = store }, ContentSourceId = Run + contentId, Crawler = "ci",
			CustomParameters = new[] { new CustomPair("MaxReturns", "2") },
		};
		static ItemReturn Item(string blob, int maxFileSize, string id = "B_") => Connector.ItemData(
			new ItemDataRequestDetails { Connection = Conn, DataStore = new DataStoreInfo { Id = "docs" }, Id = id + blob, Subid = blob,
				FetchType = FetchTypeFlags.Metadata | FetchTypeFlags.RawData },
			Common, new CrawlRequestFilters { MaxFileSize = maxFileSize });

		[Fact]
		public void DescribeListsDataStoresAndTypes()
		{
			var connector = Connector;
			Assert.StartsWith("Microsoft Azure Blob Connector", connector.Describe().ConnectorTitle);
			var stores = connector.GetAvailableDatastores(Conn, null, null, null, null, null, false, Common);
			Assert.Equal(new[] { "docs", "media" }, stores.DataStores.Select(d => d.Id).Intersect(new[] { "docs", "media" }));
			var type = connector.GetDatastoreTypes(Conn, null, new DataStoreInfo { Id = "docs" }, Common, CancellationToken.None).DataStoreTypes.Single();
			Assert.Equal("BLOB_CONTENT_TYPE", type.Id);
			Assert.Equal("customfield1", type.TypeData.Last().PropertyName);
		}

		[Fact]
		public void ContainerPrefixFilterKeepsOnlyMatchingDataStores()
		{
			var ids = Connector.GetAvailableDatastores(Conn, null, "med", null, null, null, false, Common).DataStores.Select(d => d.Id).ToList();
			Assert.Contains("media", ids);
			Assert.All(ids, id => Assert.StartsWith("med", id));
		}

		[Fact]
		public void FullCrawlPagesThroughTheContainer()
		{
			var connector = Connector;
			var first = connector.FullCrawlFirstPage(Crawl("docs", 41), Filters, Common, CancellationToken.None);
			Assert.Equal(new[] { "B_notes.md", "B_readme.txt" }, first.Items.Select(i => i.Id));
			Assert.True(first.MoreExist);
			var next = connector.FullCrawlNextPage(Crawl("docs", 41), Filters, Common, first.NextSyncToken, CancellationToken.None);
			Assert.Equal("reports/2021/summary.txt", next.Items.Single().SubId);
			Assert.False(next.MoreExist);
		}

		[Fact]
		public void IncrementalCrawlReturnsTheContainerAndANewToken()
		{
			var crawl = Connector.IncrementalCrawlFirstPage(Crawl("media", 42), Filters, Common, SyncToken.Empty, CancellationToken.None);
			Assert.Equal("logo.svg", crawl.Items.Single().SubId);
			Assert.NotEqual(SyncToken.Empty.ToString(), crawl.NextSyncToken.ToString());
		}

		[Fact]
		public void ItemDataReturnsTheBlobContentUnlessTooLarge()
		{
			var item = Item("readme.txt", 1000);
			Assert.Equal("Azure Blob connector sample: a plain text file.", Encoding.UTF8.GetString(item.FileData));
			Assert.Equal(("readme.txt", "txt"), (item.Title, item.FileExtension));
			Assert.Contains(item.Metadata, m => m.PropertyName == "department" && (string)m.Value == "Research Lab");
			Assert.Null(Item("readme.txt", 10).FileData);
		}

		[Fact]
		public void SecurityCallsReturnDirectoryAndContainerReaders()
		{
			var connector = Connector;
			Assert.Equal(3, connector.GetUsers(Conn, null, Common, SyncToken.Empty, CancellationToken.None).Items.Count);
			var groups = connector.GetGroups(Conn, new[] { new CustomPair("SelectedDataStores", "docs") }, Common, SyncToken.Empty, CancellationToken.None);
			Assert.Contains(groups.Items, g => g.UniqueId == "Readers_docs");
			Assert.Equal(new[] { "adele@contoso.onmicrosoft.com", "megan@contoso.onmicrosoft.com" },
				connector.GetGroupsUsers(Conn, null, "0b7e2d3f-0001-4000-8000-000000000011", Common, CancellationToken.None).Values);
			Assert.Equal(new[] { "0a6f1c2e-0001-4000-8000-000000000001" }, connector.GetGroupsUsers(Conn, null, "Readers_docs", Common, CancellationToken.None).Values);
			Assert.Equal(new[] { "0b7e2d3f-0001-4000-8000-000000000011" }, connector.GetGroupsGroups(Conn, null, "Readers_docs", Common, CancellationToken.None).Values);
		}

		[Fact]
		public void UnknownDataStoreAndMalformedItemIdAreReportedAsErrors()
		{
			var connector = Connector;
			var crawl = connector.FullCrawlFirstPage(Crawl("nosuchcontainer", 43), Filters, Common, CancellationToken.None);
			Assert.Contains("ContainerNotFound", crawl.ErrorDetails.ErrorMessage);
			Assert.StartsWith("The provided ID is not a crawl item ID", Item("readme.txt", 1000, "").ErrorDetails.ErrorMessage);
		}
	}
}
