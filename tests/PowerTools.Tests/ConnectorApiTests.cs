using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using DorbeRex.Search.DataAccess;
using Moq;
using RallaRen.PowerTools;
using Xunit;

namespace PowerTools.Tests
{
	/// <summary>
	/// The diagnostics pages' calls (ConnectorApi) against the script connector site (014) as .ci/run
	/// starts it (run/script-connector.sh), with its Sample sub-connector. The stored connection and
	/// content that ConnectorApi reads come from a Moq-built data service (no SQL Server here).
	/// </summary>
	public class ConnectorApiTests
	{
		const string Sample = "http://127.0.0.1:8014/SubConnector.asmx?Name=Sample";
		static ConnectorApiTests() => Logging.Configure();

		static readonly ConnectorApi Api = new ConnectorApi(DataService());

		static IDalServiceFactory DataService()
		{
			var connection = new WsConnectionItem { Id = 1, ServicePath = Sample, WsDiscoveryXml = SerializationHelpers.Serialize(new DorbeRex.Search.Service.Interfaces.V4.DiscoveryInfo()) };
			var connections = new Mock<IConnectionService<ConnectionItem>>();
			connections.Setup(s => s.Get(1)).Returns(connection);
			var contents = new Mock<IContentService<ContentItem>>();
			contents.Setup(s => s.Get(7)).Returns(new WsContentItem { Id = 7, ConnectionId = 1 });
			var factory = new Mock<IDalServiceFactory>();
			factory.Setup(f => f.GetConnectionService()).Returns(connections.Object);
			factory.Setup(f => f.GetContentService()).Returns(contents.Object);
			return factory.Object;
		}

		static ConnectionSettings Connection => new ConnectionSettings
		{
			ConnectionId = 1, WebServiceUrl = Sample, DataStores = true,
			TextParameters = Enumerable.Range(0, 4).Select(i => new ConnectionWsTextParameter()).ToList(),
			BoolParameters = Enumerable.Range(0, 4).Select(i => new ConnectionWsBoolParameter()).ToList(),
			ChoiceParameters = Enumerable.Range(0, 4).Select(i => new ConnectionWsTextParameter()).ToList(),
		};

		static ContentSettings Content => new ContentSettings { ContentId = "7", MaxFileSize = 10, TypeFilter = new List<string>() };

		[Fact]
		public void SchemaAndDataStoresComeFromTheConnector()
		{
			var metadata = Api.GetMetadata(Connection, "files", "files", null, 30).Single();
			Assert.Equal(("SIZE", "Integer"), (metadata.Name, metadata.Type));
			Assert.Equal("files", Api.GetDataStores(Connection).Single().Id);
		}

		[Fact]
		public void UsersGroupsAndGroupMembersAreListedSortedByName()
		{
			Assert.Equal(new[] { "Sample Editor", "Sample Reader" }, Api.GetUsers(Connection, 30).Users.Select(u => u.Name));
			var group = Api.GetGroups(Connection, null, 30).Groups.Single();
			Assert.Equal(("sample-readers", "Sample Readers", true), (group.Id, group.Name, group.Active));
			Assert.Equal(new[] { "sample-editor", "sample-reader" }, Api.GetGroupUsers(Connection, group.Id, null, 30).MemberUsers);
		}

		[Fact]
		public void CrawlDataPagesThroughAFullCrawl()
		{
			var first = Api.GetCrawlData(Connection, Content, null, null, null, false, "files", "files", null, null, true, 30);
			Assert.Equal(2, first.items.Count);
			Assert.True(first.moreExist);
			Assert.NotEmpty(first.additionalChangesFirstSyncToken);
			var next = Api.GetCrawlData(Connection, Content, null, first.pageToken, null, false, "files", "files", null, null, false, 30);
			Assert.Empty(first.items.Select(i => i.id).Intersect(next.items.Select(i => i.id)));
			Assert.Equal("FILE", next.items[0].datastoretypeid);
		}

		[Fact]
		public void ItemDataAndContentOfACrawledItem()
		{
			const string url = "dorberex://ws/data.cs?contentid=7&id=Describe.cs&subid=Describe.cs&fid=files&fsubid=";
			var data = Api.GetItemData(Connection, Content, url, "files", "files", null, false, 30);
			Assert.Equal("Describe.cs", data.Properties.Single(p => p.Name == "title").Value);
			Assert.Equal("False", data.Properties.Single(p => p.Name == "notFound").Value);

			byte[] content = Api.GetItemContent(Connection, Content, url, false, out string fileName);
			Assert.Equal("Describe.cs", fileName);
			Assert.Contains("Sample Script Connector", Encoding.UTF8.GetString(content));
		}

		[Fact]
		public void AnItemTheConnectorDoesNotFindIsReportedAsNotFound()
		{
			var ex = Assert.Throws<ApplicationException>(() => Api.GetItemData(Connection, Content, "dorberex://ws/data.cs?id=missing.cs", null, null, null, false, 30));
			Assert.Equal("Item was not found. (ItemReturn.notFound = true)", ex.Message);
		}
	}
}
