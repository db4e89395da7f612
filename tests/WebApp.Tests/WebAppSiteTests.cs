using System;
using System.Net;
using System.Net.Http;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;
using RallaRen.Search.WebApp.Controllers.Common;
using Xunit;

namespace WebApp.Tests
{
    /// <summary>
    /// The admin Web API site (run/webapp.sh) on http://127.0.0.1:8023/, started by .ci/run. Its
    /// configuration database is a SQL Server on 127.0.0.1, which is not there.
    /// </summary>
    public class WebAppSiteTests
    {
        private static readonly HttpClient Client = new HttpClient { BaseAddress = new Uri("http://127.0.0.1:8023/"), Timeout = TimeSpan.FromMinutes(2) };

        private static (HttpStatusCode, JToken) Send(HttpMethod method, string path, object body = null)
        {
            var request = new HttpRequestMessage(method, path);
            if (body != null)
                request.Content = new StringContent(JObject.FromObject(body).ToString(), Encoding.UTF8, "application/json");
            var response = Client.SendAsync(request).Result;
            var text = response.Content.ReadAsStringAsync().Result;
            return (response.StatusCode, text.Length == 0 ? null : JToken.Parse(text));
        }

        [Fact]
        public void AnalyzersAreListed()
        {
            var (status, body) = Send(HttpMethod.Get, "api/analyzers/azure");

            Assert.Equal(HttpStatusCode.OK, status);
            Assert.Contains("en.microsoft", body.ToObject<string[]>());
        }

        [Fact]
        public void SqlQueryCheckNamesTheMissingColumnsAndParameters()
        {
            var (status, body) = Send(HttpMethod.Post, "api/sqlqueries/run", new { queryText = "select id from items", queryMode = "AdditionalChanges" });
            Assert.Equal(HttpStatusCode.OK, status);
            // Camel-cased names in the answer.
            Assert.StartsWith("SPW_ID is a required column", (string)body["compilationErrors"][0]);

            (status, body) = Send(HttpMethod.Post, "api/sqlqueries/run", new { queryText = "select id as spw_id from items", queryMode = "AdditionalChanges" });
            Assert.Equal("@SPW_LASTUPDATE or @SPW_LASTUPDATEUTC parameter is missing", (string)body["compilationErrors"].Single());
        }

        [Fact]
        public void PrettyQueryOptionIndentsTheAnswer()
        {
            var request = new HttpRequestMessage(HttpMethod.Get, "api/analyzers/azure?pretty=true");
            var text = Client.SendAsync(request).Result.Content.ReadAsStringAsync().Result;

            Assert.StartsWith("[\r\n  \"", text.Replace("\r\n", "\n").Replace("\n", "\r\n"));
        }

        /// <summary>The target plug-ins the build lays out in the install's Plugins folder.</summary>
        [Fact]
        public void TargetPluginsAreListedFromTheInstallFolder()
        {
            var (status, body) = Send(HttpMethod.Post, "api/targets/actions/enumerate-plugins");

            Assert.Equal(HttpStatusCode.OK, status);
            Assert.Equal(12, body.Count());
            Assert.Contains("Null Target", body.Select(plugin => (string)plugin["title"]));
        }

        /// <summary>
        /// One route of each way to the configuration database: a controller's read through the data
        /// service, an OData page over its query, and PowerTools' own data service factory.
        /// </summary>
        [Theory]
        [InlineData("api/connections")]
        [InlineData("api/logs?$top=2&$filter=Id gt 1")]
        [InlineData("api/powertools/getConnections")]
        public void ConfigurationDatabaseActionsAnswerTheSqlErrorWithoutAServer(string path)
        {
            var (status, body) = Send(HttpMethod.Get, path);

            Assert.Equal(HttpStatusCode.InternalServerError, status);
            Assert.Equal("Microsoft.Data.SqlClient.SqlException", (string)body["exceptionType"]);
            Assert.Contains("SQL Server", (string)body["message"]);
        }

        [Theory]
        [InlineData("api/logs?$filter=Nope eq 1", "Could not find a property named 'Nope'")]
        [InlineData("api/logs?$top=abc", "Invalid value 'abc' for $top")]
        public void ODataQueryOptionsTheEntityLacksAreABadRequest(string path, string message)
        {
            var (status, body) = Send(HttpMethod.Get, path);

            Assert.Equal(HttpStatusCode.BadRequest, status);
            Assert.StartsWith(message, (string)body["message"]);
        }

        [Fact]
        public void ConnectorDiscoveryListsTheServicesOfAConnectorSite()
        {
            var (status, body) = Send(HttpMethod.Post, "api/wsconnectors/getServices", new { url = "http://127.0.0.1:8014/DataConnector.asmx" });

            Assert.Equal(HttpStatusCode.OK, status);
            Assert.Equal("SubConnector.asmx?Name=Sample", (string)body["services"].Single(x => (string)x["value"] == "Sample")["key"]);
        }

        [Fact]
        public void ConnectorDiscoveryReachesTheConfigurationForTheSecurityScripts()
        {
            // Describe goes to the script connector site; the default security scripts are then
            // chosen by the configured target directory, which is in the configuration database.
            var (status, body) = Send(HttpMethod.Post, "api/wsconnectors/discover", new { url = "http://127.0.0.1:8014/SubConnector.asmx?Name=Sample" });

            Assert.Equal(HttpStatusCode.InternalServerError, status);
            Assert.Equal("Microsoft.Data.SqlClient.SqlException", (string)body["exceptionType"]);
        }

        [Fact]
        public void CrawlLogFiltersAndSortsAreCheckedAgainstTheGridColumns()
        {
            CrawlLogControllerHelper.ValidateFilters(JObject.Parse("{logic:'and',filters:[{field:'url',operator:'contains',value:'a'},{field:'status',operator:'eq',value:'Error'}]}"));
            Assert.Throws<ArgumentException>(() => CrawlLogControllerHelper.ValidateFilters(JObject.Parse("{field:'url; DROP TABLE items',operator:'eq',value:'a'}")));
            Assert.Throws<ArgumentException>(() => CrawlLogControllerHelper.ValidateFilters(JObject.Parse("{logic:'or',filters:[{field:'url',operator:'like 1=1',value:'a'}]}")));

            Assert.Throws<ArgumentException>(() => CrawlLogControllerHelper.ValidateSortParameter("[{field:'url',dir:'sideways'}]"));
            Assert.Equal("lastupdate_d DESC, url ASC", CrawlLogControllerHelper.GenerateOrderByField("[{field:'timestamp',dir:'desc'},{field:'url'}]"));
        }
    }
}
