using System;
using System.Collections.Generic;
using System.Data.Odbc;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Web.Http;
using System.Web.Http.Dispatcher;
using DorbeRex.Search.Admin;
using DorbeRex.Search.Common;
using DorbeRex.Search.DataAccess;
using Moq;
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
