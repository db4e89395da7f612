using System;
using System.Collections.Generic;
using System.Data.Odbc;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Runtime.Serialization;
using System.Threading;
using System.Web.Http;
using System.Web.Http.Dispatcher;
using DorbeRex.Search.Admin;
using DorbeRex.Search.Common;
using DorbeRex.Search.DataAccess;
using DorbeRex.Search.Service.Interfaces.V4;
using Moq;
using RallaRen.Search.Common;
using RallaRen.Search.WebApp.Configuration;
using RallaRen.Search.WebApp.Controllers;
using RallaRen.Search.WebApp.Models;
using RallaRen.Search.WebApp.Util;
using Xunit;

namespace WebApp.Tests
{
    /// <summary>
    /// Controllers called in-process, over a Moq-built data service, where the site stops at the
    /// configuration database first.
    /// </summary>
    public class ControllerTests
    {
        static ControllerTests() => Logging.Configure();

        [Fact]
        public void DatabaseConnectionListMasksThePasswordOfAnUnreachableDatabase()
        {
            var connections = new Mock<IDatabaseConnectionService>();
            connections.Setup(s => s.GetAll()).Returns(new List<DatabaseConnectionItem> { new DatabaseConnectionItem { Id = 2, DatabaseAuthenticationType = DatabaseAuthenticationType.Impersonate, Password = "cache-secret" } });
            var data = new Mock<IDalServiceFactory> { DefaultValue = DefaultValue.Mock };
            data.Setup(f => f.GetDatabaseConnectionService()).Returns(connections.Object);
            var settings = new Mock<ISystemConfiguration>();
            settings.Setup(s => s.ConfigurationDatabaseConnectionString).Returns("Server=127.0.0.1;Database=Config");
            var databases = new Mock<IDatabaseManager>();
            databases.Setup(m => m.GetVersion(It.IsAny<DatabaseConnectionItem>())).Throws(new InvalidOperationException("The server was not found."));

            var listed = new DatabaseConnectionsController(settings.Object, databases.Object, null, data.Object, null, null).GetAll().Single();

            Assert.Equal(WebAppUtils.GetPasswordHash("cache-secret"), listed.Password);
        }

        /// <summary>The test bench page for a content source, before any item is chosen, through the attribute routes.</summary>
        [Fact]
        public void TestBenchModelWithoutAnItemHashListsTheContents()
        {
            var contents = new Mock<IContentService<ContentItem>>();
            contents.Setup(s => s.GetAll()).Returns(new[] { new ContentItem { Id = 5, Title = "Intranet" } });
            var data = new Mock<IDalServiceFactory>();
            data.Setup(f => f.GetContentService()).Returns(contents.Object);
            var config = new HttpConfiguration();
            config.MapHttpAttributeRoutes();
            config.Services.Replace(typeof(IHttpControllerActivator), new OneController(new TestBenchController(data.Object, null)));
            config.EnsureInitialized();

            var response = new HttpClient(new HttpServer(config)).GetAsync("http://localhost/api/testbench/5").Result;

            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.Equal("Intranet", response.Content.ReadAsAsync<TestBenchModel>().Result.AvailableContentsList.Single().Title);
        }

        class OneController : IHttpControllerActivator
        {
            readonly System.Web.Http.Controllers.IHttpController _controller;
            public OneController(System.Web.Http.Controllers.IHttpController controller) => _controller = controller;
            public System.Web.Http.Controllers.IHttpController Create(HttpRequestMessage request, System.Web.Http.Controllers.HttpControllerDescriptor descriptor, Type type) => _controller;
        }

        [Fact]
        public void TestBenchWarnsOfAnItemEnumeratedTwice()
        {
            var page = new CrawlItemCollection();
            page.Add(new CrawlItem { id = "1", subid = "a" });
            page.Add(new CrawlItem { id = "1", subid = "a" });
            ItemProcessingContext.Reset();

            typeof(TestBenchController).GetMethod("ProcessItems", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(new TestBenchController(null, null), new object[] { page, null, new TestBenchModel { OnlyEnumeration = true }, new ContentItem(), 0, 0, 0 });

            Assert.Equal("Duplicate enumerated item. Please verify that your enumerated results are distinct.", ItemProcessingContext.Warnings.Single().Text);
        }

        /// <summary>A clone of a web service content source, saved as a new content source.</summary>
        [Fact]
        public void ClonedWebServiceContentKeepsTheStoredPipelineCredentials()
        {
            var contents = new Mock<IContentService<WsContentItem>>();
            contents.Setup(s => s.Get(9)).Returns(() => new WsContentItem { Id = 9, ConnectionId = -1, PipelineServiceAuthInfo = new LoginInformation { AuthenticationType = AuthenticationMode.AlternateCredentials, UserAccount = "svc", Password = "pipe-secret" } });
            var data = new Mock<IDalServiceFactory> { DefaultValue = DefaultValue.Mock };
            data.Setup(f => f.GetWsContentService()).Returns(contents.Object);
            string saved = null;
            contents.Setup(s => s.Save(It.IsAny<WsContentItem>())).Callback<WsContentItem>(c => saved = c.PipelineServiceAuthInfo.Password);
            var controller = new WsContentsController(data.Object, new Mock<IAuditLogService>().Object);

            controller.Create(controller.CloneContent(9));

            Assert.Equal("pipe-secret", saved);
        }

        static readonly ConfigurationItem NullDirectory = new ConfigurationItem { TargetDirectory = new TargetDirectorySettings { Type = "NullDirectory" } };

        [Fact]
        public void TestBenchBuildsTheDirectoryReaderOfEachConnection()
        {
            var connections = new Mock<IConnectionService<ConnectionItem>>();
            var data = new Mock<IDalServiceFactory> { DefaultValue = DefaultValue.Mock };
            data.Setup(f => f.GetConnectionService()).Returns(connections.Object);
            data.Setup(f => f.GetConfigurationService().Get()).Returns(NullDirectory);
            foreach (var connectionId in new[] { 41, 42 })
            {
                var controller = new TestBenchController(data.Object, null);
                typeof(TestBenchController).GetField("_connectionId", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(controller, connectionId);
                // The crawl source, built after the reader, needs a connector there is none of.
                Assert.ThrowsAny<TargetInvocationException>(() => typeof(TestBenchController).GetMethod("BuildCrawlSource", BindingFlags.NonPublic | BindingFlags.Instance)
                    .Invoke(controller, new object[] { "", new TestBenchModel(), "", new TestBenchOutput() }));
            }

            connections.Verify(s => s.Get(42));
        }

        /// <summary>One item fetched through the test bench's single-item path from a stand-in crawl source.</summary>
        static TestBenchOutput.Item TestBenchItem(TestBenchController controller, TestBenchModel model, bool supportsLoggingEngine, Func<CrawlItemData> fetch)
        {
            var source = new Mock<iCrawlSource>();
            int members, groups;
            source.Setup(s => s.GetItem(It.IsAny<string>(), It.IsAny<string>(), It.IsAny<string>(), It.IsAny<string>(), It.IsAny<string>(), It.IsAny<bool>(), It.IsAny<bool>(), It.IsAny<FetchTypeFlags>(), It.IsAny<string>(), It.IsAny<bool>(), It.IsAny<bool>(), out members, out groups)).Returns(fetch);
            source.Object.supportsLoggingEngine = supportsLoggingEngine;
            var adapter = (CrawlSourceAdapter)FormatterServices.GetUninitializedObject(typeof(CrawlSourceAdapter));
            typeof(CrawlSourceAdapter).GetProperty("CrawlSource").SetValue(adapter, source.Object);
            model.Output = new TestBenchOutput();
            typeof(TestBenchController).GetMethod("ProcessItem", BindingFlags.NonPublic | BindingFlags.Instance, null, new[] { typeof(CrawlSourceAdapter), typeof(string), typeof(TestBenchModel), typeof(int), typeof(int) }, null)
                .Invoke(controller, new object[] { adapter, "dorberex://ws/data.txt?contentid=5&id=7&subid=a&fid=f&fsubid=&csid=0", model, 1, 3 });
            return model.Output.Items.Single();
        }

        /// <summary>A test bench user check over the null directory, with the given user mappings.</summary>
        static TestBenchController ValidatingTestBench(Mock<IUserMappingService> mappings)
        {
            var data = new Mock<IDalServiceFactory> { DefaultValue = DefaultValue.Mock };
            data.Setup(f => f.GetConnectionService().Get(It.IsAny<int>())).Returns(new ConnectionItem());
            data.Setup(f => f.GetConfigurationService().Get()).Returns(NullDirectory);
            data.Setup(f => f.GetUserMappingService()).Returns(mappings.Object);
            return new TestBenchController(data.Object, null);
        }

        [Fact]
        public void TestBenchShowsAnItemOfAConnectorWithoutTheLoggingEngine()
        {
            var item = TestBenchItem(new TestBenchController(null, null), new TestBenchModel(), false, () => new CrawlItemData { Title = "Budget 2024" });

            Assert.Equal("Budget 2024", item.Title);
        }

        [Fact]
        public void TestBenchValidatesAUserOnAnItemWithoutThePublicFlag()
        {
            var item = TestBenchItem(ValidatingTestBench(new Mock<IUserMappingService>()), new TestBenchModel { AccessValidationUser = "ann" }, true, () => new CrawlItemData { Title = "Budget 2024" });

            Assert.Equal("Budget 2024", item.Title);
            Assert.False(item.PermissionValidationResult.HasAccess);
        }

        [Fact]
        public void TestBenchLooksTheUserMappingUpOnTheMasterSecurityConnection()
        {
            var mappings = new Mock<IUserMappingService>();
            mappings.Setup(s => s.GetByUsernameAndConnectionId("ann", 8)).Returns(new[] { new UserMappingItem { Title = "ann.source" } });
            var controller = ValidatingTestBench(mappings);
            typeof(TestBenchController).GetField("_masterSecurityConnectionId", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(controller, 8);
            var data = new CrawlItemData { Title = "Budget 2024" };
            data.metadata.Add(new SPWMetaData(false, SPWMetaData.DataTypeEnum.SPWMDataString, "True", "escbase_ispublic", false, false));

            var item = TestBenchItem(controller, new TestBenchModel { AccessValidationUser = "ann" }, true, () => data);

            Assert.True(item.PermissionValidationResult.HasAccess);
            Assert.Null(item.PermissionValidationResult.Error);
        }

        [Fact]
        public void TestBenchItemThatFailsToLoadCarriesTheError()
        {
            var item = TestBenchItem(new TestBenchController(null, null), new TestBenchModel(), true, () => throw new ApplicationException("The item is locked by another user."));

            Assert.Contains("The item is locked by another user.", item.Errors.Single());
        }

        /// <summary>
        /// The enumeration query checked against the PostgreSQL database of run/postgres-setup.sh
        /// (ODBC); its sessions are told apart by their application name.
        /// </summary>
        [Fact]
        public void SqlEnumerationQueryCheckClosesItsConnection()
        {
            const string Odbc = "Driver={PostgreSQL Unicode};Server=127.0.0.1;Port=55432;Database=crawlsource;pqopt={application_name=webapp-sqlqueries};";
            var connections = new Mock<IConnectionService<SqlConnectionItem>>();
            connections.Setup(s => s.Get(7)).Returns(() => new SqlConnectionItem
            {
                Id = 7, DataProvider = DbProviderType.ODBC, ConnectionString = Odbc,
                DBLogin = new LoginInformation { AuthenticationType = AuthenticationMode.AlternateCredentials, UserAccount = "crawl", Password = "crawl-secret" }
            });
            var data = new Mock<IDalServiceFactory>();
            data.Setup(f => f.GetSqlConnectionService()).Returns(connections.Object);

            var response = new SqlQueriesController(data.Object).Run(new SqlQueryRequest { ConnectionId = 7, QueryMode = SqlQueryRequest.QueryType.Enumeration, QueryText = "SELECT id AS \"SPW_ID\", title FROM items" });
            Assert.Equal(new[] { "SPW_ID", "title" }, response.Metadata);

            // The server ends a session shortly after its client closes it.
            int Sessions()
            {
                using (var connection = new OdbcConnection("Driver={PostgreSQL Unicode};Server=127.0.0.1;Port=55432;Database=crawlsource;uid=crawl;pwd=crawl-secret;"))
                using (var command = new OdbcCommand("SELECT count(*) FROM pg_stat_activity WHERE application_name = 'webapp-sqlqueries'", connection))
                {
                    connection.Open();
                    return Convert.ToInt32(command.ExecuteScalar());
                }
            }
            for (var wait = 0; wait < 50 && Sessions() > 0; wait++)
                Thread.Sleep(100);
            Assert.Equal(0, Sessions());
        }
    }
}
