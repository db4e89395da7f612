using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using DorbeRex.Search.Common;
using DorbeRex.Search.DataAccess;
using DorbeRex.Search.Service;
using DorbeRex.Search.Service.Interfaces.V4;
using DorbeRex.Toolkit.Common;
using DorbeRex.Toolkit.Common.Crawl;
using Moq;
using Xunit;
using ConnectorFactory = DorbeRex.Search.Service.Interfaces.ConnectorFactory;

namespace Connectors.Tests
{
	/// <summary>
	/// The web-service crawl source (033 ServiceSource) crawling the Azure Blob connector site (004, an
	/// iCustomConnector2 service, reached through 034's V4 over V3 over V2 chain), built by the factory
	/// from a WsConnectionItem holding the site's Describe and data stores as the admin site stores
	/// them; the content and connection reads of the configuration database (SQL Server, not to be had
	/// here) are built with Moq. Data as in AzureBlobConnectorTests (azurite and the Azure stand-ins).
	/// </summary>
	public class AzureBlobServiceSourceTests
	{
		static AzureBlobServiceSourceTests() => Logging.Configure();

		const string Site = "http://127.0.0.1:8004/DataConnector.asmx";

		static ScriptableProperty Connector() => new ScriptableProperty { Column = "[ValueCalculatedByConnector]" };

		[Fact]
		public void FullCrawlListsContainersThenPagesBlobsWithItemDataAndSecurity()
		{
			var connection = new WsConnectionItem
			{
				Id = 4, Title = "Azure Blob", ServicePath = Site,
				SourceSystemLogin = "CN=RallaRen Azure Blob Connector",
				SourceSystemPassword = new PasswordInformation { Password = "3b9d8c7e-1a2b-4c3d-8e9f-0a1b2c3d4e5f" },
				WSConnParamValue = "/subscriptions/11111111-2222-3333-4444-555555555555/resourceGroups/search/providers/Microsoft.Storage/storageAccounts/devstoreaccount1",
				WSConnParamValue2 = "contoso.onmicrosoft.com", WSConnParamValue3 = "customfield1",
			};
			var connector = ConnectorFactory.CreateConnector<IConnector>(Site);
			connection.WsDiscoveryXml = SerializationHelpers.Serialize(connector.Describe());
			connection.WSDataStoreValue = SerializationHelpers.Serialize(connector.GetAvailableDatastores(
				CommonServiceMethods.GetConnectionInfo(connection), null, null, null, null, null, false, new CommonRequestParameters { TraceLevel = DorbeRex.Search.Logging.LogLevel.Info }));
			// A new content id each run: the connector keeps each content source's crawl state.
			var content = new WsContentItem
			{
				Id = new Random().Next(1000, 1 << 30), ConnectionId = 4, Title = "Blobs", MaxPageSize = 2, DefaultIsActive = true,
				ItemTitle = Connector(), ItemUrl = Connector(), ItemAuthor = Connector(), ItemExtension = Connector()
			};
			var dal = new Mock<IDalServiceFactory> { DefaultValue = DefaultValue.Mock };
			Mock.Get(dal.Object.GetConfigurationService()).Setup(s => s.Get()).Returns(new ConfigurationItem());
			Mock.Get(dal.Object.GetContentService()).Setup(s => s.Get(content.Id)).Returns(content);
			Mock.Get(dal.Object.GetConnectionService()).Setup(s => s.Get(4)).Returns(connection);
			Mock.Get(dal.Object.GetJobHistoryService()).Setup(s => s.GetLatestCompletedCrawlEntry(content.Id)).Returns((JobHistoryItem)null);
			var properties = new List<ContentMetadataItem>();
			Mock.Get(dal.Object.GetContentSourceMetadataPropertyService()).Setup(s => s.GetAllContentMetadataByContent(content.Id)).Returns(properties);
			ServiceSource Source()
			{
				var created = (ServiceSource)new CrawlSourceFactory().Create(connection);
				created.Init("http://127.0.0.1/", dal.Object, content.Id, Path.GetTempPath(), true, 0);
				return created;
			}
			// The content's metadata properties, as the metadata generation task makes them from the
			// connection's types that the type load stored.
			Mock.Get(dal.Object.GetTypeDefinitionService()).Setup(s => s.GetByConnectionId(4)).Returns(new[] { new TypeDefinition { SourceId = "BLOB_CONTENT_TYPE", RepositoryId = "docs" } });
			Mock.Get(dal.Object.GetMetadataDefinitionService()).Setup(s => s.GetByTypeId(4, "docs", "BLOB_CONTENT_TYPE"))
				.Returns(new[] { new MetadataDefinition { Name = "department", DataType = MetaDataTypeEnum.String } });
			Mock.Get(dal.Object.GetContentSourceMetadataPropertyService()).Setup(s => s.Create()).Returns(() => new ContentMetadataItem());
			var generated = Source().GenMeta(content.Id.ToString(), false, content);
			for (int i = 0; i < generated.Count; i++)
				properties.Add((ContentMetadataItem)generated[i]);
			var source = Source();

			var containers = source.DoFullCrawl("", "", CancellationToken.None).Cast<CrawlItem>().ToList();
			Assert.All(containers, c => Assert.True(c.isFolder));
			Assert.Equal(new[] { "docs", "media" }, containers.Select(c => c.folderid).Intersect(new[] { "docs", "media" }));

			var pages = new List<CrawlItemCollection> { source.DoFullCrawl("docs", "", CancellationToken.None) };
			while (pages.Last().moreExist)
				pages.Add(source.DoFullCrawl("docs", "", pages.Last().NextSyncToken, CancellationToken.None));
			Assert.Equal(new[] { "notes.md", "readme.txt", "reports/2021/summary.txt" }, pages.SelectMany(p => p.Cast<CrawlItem>()).Select(i => i.subid));
			Assert.All(pages, page => Assert.True(page.Count <= 2));

			ItemProcessingContext.Reset(); // as the crawl does before each item
			var data = source.GetItem("B_readme.txt", "readme.txt", "docs", "", "SPW", false, false, FetchTypeFlags.RawData | FetchTypeFlags.Metadata, "", false, false, out _, out _);
			Assert.Equal(("readme.txt", "txt"), (data.Title, data.Extension));
			Assert.Equal("Azure Blob connector sample: a plain text file.", Encoding.UTF8.GetString((byte[])data.Content));
			Assert.False(data.IsPublic);
			Assert.Contains(data.metadata, m => m.strPropID == "DEPARTMENT" && (string)m.dataValue == "Research Lab");

			Assert.Equal(new[] { "0a6f1c2e-0001-4000-8000-000000000001" }, source.GetGroupsUsers("Readers_docs", CancellationToken.None));
			Assert.Contains(source.GetGroups(SyncToken.Empty, CancellationToken.None).Items, g => g.UniqueId == "Readers_docs");
		}
	}
}
