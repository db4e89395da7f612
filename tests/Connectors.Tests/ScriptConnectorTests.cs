using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Web.Services.Protocols;
using ConnectorFactory = DorbeRex.Search.Service.Interfaces.ConnectorFactory;
using DorbeRex.Search.Service.Interfaces.V4;
using Xunit;

namespace Connectors.Tests
{
	/// <summary>
	/// The script connector site (014) as .ci/run starts it (run/script-connector.sh), driven over
	/// SOAP through ConnectorFactory's V4 proxy, with the shipped Sample sub-connector.
	/// </summary>
	public class ScriptConnectorTests
	{
		const string Site = "http://127.0.0.1:8014/";
		static readonly CommonRequestParameters Common = new CommonRequestParameters();
		static readonly CrawlRequestFilters Filters = new CrawlRequestFilters();
		static ScriptConnectorTests() => Logging.Configure();
		static IConnector Sample(string name = "Sample") => ConnectorFactory.CreateConnector<IConnector>(Site + "SubConnector.asmx?Name=" + name);
		static CrawlRequestDetails Details => new CrawlRequestDetails { DataStore = new DataStoreInfo { Id = "files" }, Crawler = "ci" };

		[Fact]
		public void RootServiceListsOneEndpointPerSubConnectorFolder()
		{
			var root = ConnectorFactory.CreateConnector<IConnector>(Site + "DataConnector.asmx");
			Assert.True(root.Describe().MultipleWebServiceOption);
			Assert.Contains(root.GetWebServices(Common).Services, s => (string)s.GetKey() == "SubConnector.asmx?Name=Sample");
		}

		[Fact]
		public void DescribeDataStoresAndTypesComeFromTheCompiledScripts()
		{
			var sample = Sample();
			Assert.Equal("Sample Script Connector", sample.Describe().ConnectorTitle);
			Assert.Equal("files", sample.GetAvailableDatastores(new ConnectionInfo(), null, null, null, null, null, false, Common).DataStores.Single().Id);
			Assert.Equal("FILE", sample.GetDatastoreTypes(new ConnectionInfo(), null, new DataStoreInfo { Id = "files" }, Common, CancellationToken.None).DataStoreTypes.Single().Id);
		}

		[Fact]
		public void FullCrawlPagesAndItemDataReturnTheFiles()
		{
			var sample = Sample();
			var first = sample.FullCrawlFirstPage(Details, Filters, Common, CancellationToken.None);
			Assert.Equal(2, first.Items.Length);
			Assert.True(first.MoreExist);
			var next = sample.FullCrawlNextPage(Details, Filters, Common, first.NextSyncToken, CancellationToken.None);
			Assert.Equal(2, next.Items.Length);
			Assert.Empty(first.Items.Select(i => i.Id).Intersect(next.Items.Select(i => i.Id)));

			var item = sample.ItemData(new ItemDataRequestDetails { Id = "Describe.cs", DataStore = Details.DataStore }, Common, Filters);
			Assert.Contains("Sample Script Connector", Encoding.UTF8.GetString(item.FileData));
			Assert.True(sample.ItemData(new ItemDataRequestDetails { Id = "missing.cs" }, Common, Filters).NotFound);
		}

		[Fact]
		public void IncrementalCrawlReturnsOnlyFilesWrittenAfterTheToken()
		{
			var sample = Sample();
			var all = sample.IncrementalCrawlFirstPage(Details, Filters, Common, SyncToken.Empty, CancellationToken.None);
			Assert.Contains(all.Items, i => i.Id == "ItemData.cs");
			var none = sample.IncrementalCrawlFirstPage(Details, Filters, Common, all.NextSyncToken, CancellationToken.None);
			Assert.Empty(none.Items ?? new CrawlReturnItem[0]);
		}

		[Fact]
		public void SecurityCallsReturnUsersGroupsAndMembers()
		{
			var sample = Sample();
			Assert.Equal(2, sample.GetUsers(new ConnectionInfo(), null, Common, SyncToken.Empty, CancellationToken.None).Items.Count);
			var group = sample.GetGroups(new ConnectionInfo(), null, Common, SyncToken.Empty, CancellationToken.None).Items.Single();
			Assert.Equal(new[] { "sample-reader", "sample-editor" }, sample.GetGroupsUsers(new ConnectionInfo(), null, group.UniqueId, Common, CancellationToken.None).Values);
		}

		[Fact]
		public void ScriptThatDoesNotCompileIsRefusedAndItsErrorsShownOnIndex()
		{
			string dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../site/ScriptConnector/SubConnectors/Broken");
			Directory.CreateDirectory(dir);
			try
			{
				File.WriteAllText(Path.Combine(dir, "Describe.cs"), "return undefinedName;");
				var ex = Assert.Throws<SoapException>(() => Sample("Broken").Describe());
				Assert.Contains("Script connector compilation failed. Please navigate to '" + Site + "Index.aspx?Name=Broken'", ex.Message);
				string page = new System.Net.WebClient().DownloadString(Site + "Index.aspx?Name=Broken");
				Assert.Contains("undefinedName", page);
				Assert.Contains("<span style='background-color:#FFC0C0'>   return undefinedName;</span>", page);
			}
			finally { Directory.Delete(dir, true); }
		}

		[Fact]
		public void UnknownOrInvalidSubConnectorNameIsRefused()
		{
			var ex = Assert.Throws<SoapException>(() => Sample("..").Describe());
			Assert.Contains("Invalid script connector name.", ex.Message);
		}
	}
}
