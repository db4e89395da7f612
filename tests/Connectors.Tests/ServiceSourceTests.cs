using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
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
	/// The web-service crawl source (033 ServiceSource) crawling the script connector site's Sample
	/// sub-connector, built by the factory from a WsConnectionItem as the program builds it. The
	/// connection holds what the admin site stores (the connector's Describe and data stores); Init
	/// reads the content and connection from the configuration database (SQL Server, not to be had
	/// here), so a Moq IDalServiceFactory answers those reads.
	/// </summary>
	public class ServiceSourceTests
	{
		static ServiceSourceTests() => Logging.Configure();

		const string Sample = "http://127.0.0.1:8014/SubConnector.asmx?Name=Sample";

		static ScriptableProperty Connector() => new ScriptableProperty { Column = "[ValueCalculatedByConnector]" };

		static ServiceSource Source(string servicePath)
		{
			var connector = ConnectorFactory.CreateConnector<IConnector>(Sample);
			var connection = new WsConnectionItem
			{
				Id = 7, Title = "Script connector", ServicePath = servicePath,
				WsDiscoveryXml = SerializationHelpers.Serialize(connector.Describe()),
				WSDataStoreValue = SerializationHelpers.Serialize(connector.GetAvailableDatastores(new ConnectionInfo(), null, null, null, null, null, false, new CommonRequestParameters()))
			};
			// Fields the connector fills, as the admin site stores them when not overridden.
			var content = new WsContentItem
			{
				Id = 3, ConnectionId = 7, Title = "Sample files", MaxPageSize = 2,
				ItemTitle = Connector(), ItemUrl = Connector(), ItemAuthor = Connector(), ItemExtension = Connector()
			};

			var dal = new Mock<IDalServiceFactory> { DefaultValue = DefaultValue.Mock };
			Mock.Get(dal.Object.GetConfigurationService()).Setup(s => s.Get()).Returns(new ConfigurationItem());
			Mock.Get(dal.Object.GetContentService()).Setup(s => s.Get(content.Id)).Returns(content);
			Mock.Get(dal.Object.GetConnectionService()).Setup(s => s.Get(connection.Id)).Returns(connection);
			Mock.Get(dal.Object.GetJobHistoryService()).Setup(s => s.GetLatestCompletedCrawlEntry(content.Id)).Returns((JobHistoryItem)null);
			Mock.Get(dal.Object.GetContentSourceMetadataPropertyService()).Setup(s => s.GetAllContentMetadataByContent(content.Id)).Returns(new ContentMetadataItem[0]);

			var source = (ServiceSource)new CrawlSourceFactory().Create(connection);
			source.Init("http://127.0.0.1/", dal.Object, content.Id, Path.GetTempPath(), true, 0);
			return source;
		}

		[Fact]
		public void FullCrawlListsTheDataStoreThenItsFilesWithTheirItemData()
		{
			var source = Source(Sample);

			var folder = source.DoFullCrawl("", "", CancellationToken.None).Cast<CrawlItem>().Single();
			Assert.True(folder.isFolder);
			Assert.Equal("files", folder.folderid);

			var pages = new List<CrawlItemCollection> { source.DoFullCrawl("files", "", CancellationToken.None) };
			while (pages.Last().moreExist)
				pages.Add(source.DoFullCrawl("files", "", pages.Last().NextSyncToken, CancellationToken.None));
			string dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../site/ScriptConnector/SubConnectors/Sample");
			var items = pages.SelectMany(page => page.Cast<CrawlItem>()).ToList();
			Assert.Equal(Directory.GetFiles(dir).Select(Path.GetFileName).OrderBy(f => f), items.Select(item => item.id));
			Assert.All(items, item => Assert.Equal(File.GetLastWriteTimeUtc(Path.Combine(dir, item.id)), item.LastUpdateDate));
			Assert.All(pages, page => Assert.True(page.Count <= 2));

			ItemProcessingContext.Reset(); // as the crawl does before each item
			var data = source.GetItem("Describe.cs", "Describe.cs", "files", "", "SPW", false, false, FetchTypeFlags.None, "", false, false, out _, out _);
			Assert.Equal("Describe.cs", data.Title);
			Assert.Equal("cs", data.Extension);
			Assert.True(data.IsPublic);
			Assert.Equal(File.GetLastWriteTimeUtc(Path.Combine(dir, "Describe.cs")), data.LastModifiedDate);
			Assert.Contains("Sample Script Connector", System.Text.Encoding.UTF8.GetString((byte[])data.Content));
			Assert.Equal(new[] { "sample-reader", "sample-editor" }, source.GetGroupsUsers("sample-readers", CancellationToken.None));
		}

		/// <summary>
		/// HandleException rewraps only errors whose message names an unauthorized account or "unable to
		/// connect to the remote server"; the failed interface-version request is rethrown as it is.
		/// </summary>
		[Fact]
		public void AServiceThatDoesNotAnswerFailsTheCrawlWithTheConnectionError()
		{
			var error = Assert.Throws<HttpRequestException>(() => Source("http://127.0.0.1:1/DataConnector.asmx").DoFullCrawl("files", "", CancellationToken.None));
			Assert.IsType<SocketException>(error.InnerException);
		}
	}
}
