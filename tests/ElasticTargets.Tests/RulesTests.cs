using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using DorbeRex.Search.Common;
using DorbeRex.Search.DataAccess;
using Moq;
using RallaRen.Elasticsearch.Clients;
using RallaRen.Elasticsearch.Factories;
using RallaRen.Elasticsearch.Helpers;
using RallaRen.Elasticsearch.Interfaces;
using RallaRen.Elasticsearch.Models;
using RallaRen.Elasticsearch.Models.ElasticResponseModels;
using RallaRen.ElasticSearch.ConnectorsExtension;
using RallaRen.ElasticSearch.ConnectorsExtension.Builders;
using RallaRen.ElasticSearch.ConnectorsExtension.Helpers;
using RallaRen.ElasticSearch.Handlers;
using Targets.Tests;
using Xunit;
using static ElasticTargets.Tests.ElasticTargetTests;

namespace ElasticTargets.Tests
{
    /// <summary>The rules the targets rest on: documents, bulk bodies, V5/V7 answers, signing, errors.</summary>
    public class RulesTests
    {
        static RulesTests() => Logging.Configure();

        [Fact]
        public void DocumentsKeepSchemaFieldsNestDottedNamesAndCutTheFullText()
        {
            var item = Item("dorberex://sql/a?id=1", "Title", "0123456789");
            item.metadata.Add(Meta(SPWMetaData.DataTypeEnum.SPWMDataString, "Sales", "SP.Unit"));
            item.metadata.Add(Meta(SPWMetaData.DataTypeEnum.SPWMDataString, "x", "escbase_unmapped"));
            var schema = new[] { Schema("escbase_title", fullText: true), Schema("SP.Unit"), Schema("escbase_crawlurl", retrievable: false) }
                .ToDictionary(m => m.Title, m => (MetadataItem)m, StringComparer.OrdinalIgnoreCase);
            var descriptor = (BulkIndexDescriptor)new ElasticObjectBuilder("docs").BuildElasticObjects(new[] { item }, "d1", schema, "full", 10).Single();
            var doc = (Dictionary<string, object>)descriptor.Document;
            Assert.Equal(new[] { "escbase_title", "SP", "full" }, doc.Keys);
            Assert.Equal("Sales", ((Dictionary<string, object>)doc["SP"])["Unit"]);
            // "Title" and its line end come first; the content fills what is left of 10 characters.
            Assert.Equal("Title" + Environment.NewLine + "012345678".Substring(0, 10 - 5 - Environment.NewLine.Length), doc["full"]);
            Assert.Equal(DocId("dorberex://sql/a?id=1"), descriptor.Id);
        }

        [Fact]
        public void BulkBodyHasAnActionLineAndADocumentLinePerItem()
        {
            var body = SerializationHelper.SerializeBulkRequest(new BulkRequest { BulkDescriptors = new List<BulkDescriptor> {
                new BulkIndexDescriptor { Index = "docs", Id = "1", Document = new Dictionary<string, object> { { "n", new[] { 3.0 } } } },
                new BulkDeleteDescriptor { Index = "docs", Id = "2" } } });
            Assert.Equal("{\"index\":{\"_index\":\"docs\",\"_id\":\"1\"}}\n{\"n\":[3.0]}\n{\"delete\":{\"_index\":\"docs\",\"_id\":\"2\"}}\n", body);
        }

        [Fact]
        public void SearchRequestsUseElasticNamesAndLeaveOutNulls()
        {
            var json = SerializationHelper.Serialize(new ElasticSearchRequest { Size = 5, Query = new ElasticQuery { IdsQuery = new IdsQuery { Values = new List<string> { "a" } } },
                Sort = new List<Dictionary<string, SortSpecification>> { new Dictionary<string, SortSpecification> { { "t", new SortSpecification { Order = SortOrder.Descending } } } } });
            Assert.Equal("{\"size\":5,\"from\":0,\"query\":{\"ids\":{\"values\":[\"a\"]}},\"sort\":[{\"t\":{\"order\":\"desc\"}}]}", json);
        }

        static IElasticRequestsManager Answering(string versionJson, string answer)
        {
            var manager = new Mock<IElasticRequestsManager>();
            manager.Setup(m => m.DoWebRequest(ElasticMethod.GET, "", "", null)).Returns(versionJson);
            manager.Setup(m => m.DoWebRequest(It.IsAny<ElasticMethod>(), It.IsNotIn(""), It.IsAny<string>(), It.IsAny<Dictionary<string, string>>())).Returns(answer);
            return manager.Object;
        }

        [Fact]
        public void VersionFiveAnswersAreReadAsVersionSeven()
        {
            // The stand-in answers as Elasticsearch 5 when reached as localhost.
            var client = ElasticClientFactory.GetElasticClient(new BasicAuthenticationElasticConnectionSettings("elastic", "elastic-secret") { Address = "http://localhost:8449" });
            Assert.IsType<ElasticClientV5>(client);
            Assert.IsType<ElasticClientV7>(ElasticClientFactory.GetElasticClient(new BasicAuthenticationElasticConnectionSettings("elastic", "elastic-secret") { Address = Address }));

            var v5 = new ElasticClientV5(Answering("", "{\"docs\":{\"mappings\":{\"doc\":{\"title\":{\"full_name\":\"title\",\"mapping\":{\"title\":{\"type\":\"text\",\"term_vector\":\"with_positions_offsets\"}}}}}}}"));
            Assert.Equal(TermVectorOption.WithPositionsOffsets, v5.GetTermVectorOption(new List<string> { "docs" }, "title"));
            var search = new ElasticClientV5(Answering("", "{\"took\":1,\"hits\":{\"total\":7,\"hits\":[{\"_id\":\"a\",\"_source\":{\"n\":1}}]},\"aggregations\":{\"types\":{\"buckets\":[{\"key\":\"pdf\",\"doc_count\":3}]}}}"))
                .Search(new List<string> { "docs" }, new ElasticSearchRequest());
            Assert.Equal(7, search.HitsInfo.TotalHits.Count);
            Assert.Equal(1.0, search.HitsInfo.Hits.Single().Metadata["n"]);
            Assert.Equal(("pdf", 3L), search.Aggregations["types"].AggregationValues.Select(v => (v.Value, v.Count.Value)).Single());
        }

        [Fact]
        public void ErrorAnswersAreParsed()
        {
            var answer = BaseElasticResponse.From("{\"error\":{\"root_cause\":[{\"type\":\"a\",\"reason\":\"ra\"}],\"type\":\"b\",\"reason\":\"rb\"},\"status\":400}");
            Assert.False(answer.IsValid);
            Assert.Equal(400, answer.Status);
            Assert.Equal("Error Type: b, Reason rb, RootCause --> Error Type: a, Reason ra, RootCause --> ", answer.Error.ToString());
            var bulk = BulkResponse.From("{\"items\":[{\"delete\":{\"_id\":\"x\",\"status\":404}},{\"index\":{\"_id\":\"y\",\"status\":400,\"error\":{\"type\":\"t\",\"reason\":\"r\"}}}]}");
            Assert.False(bulk.IsValid);
            Assert.Equal("y", bulk.BulkItemsWithErrors.Single().Values.Single().Id);
            var target = new ElasticTarget();
            Assert.True(target.IsNotFoundExceptionMessage("StatusCode:\"NotFound\". Original response: {\"result\":\"not_found\"}"));
            Assert.False(target.IsNotFoundExceptionMessage("StatusCode:\"NotFound\". Original response: {\"error\":{}}"));
        }

        [Fact]
        public void SignedRequestsCarryAWellFormedSignature()
        {
            var request = new HttpRequestMessage(HttpMethod.Get, Address + "/") { Version = new Version(1, 1) };
            new AWSSigningClientHandler("es", "eu-west-1", "AKIAEXAMPLEELASTIC01", "wJalrXUtnFEMI/K7MDENG/bPxRfiCYEXAMPLEKEY").SetAuthorizationString(request);
            var header = request.Headers.Authorization;
            Assert.Equal("AWS4-HMAC-SHA256", header.Scheme);
            Assert.Matches("^Credential=AKIAEXAMPLEELASTIC01/\\d{8}/eu-west-1/es/aws4_request, SignedHeaders=host;x-amz-date, Signature=[0-9a-f]{64}$", header.Parameter);
            Assert.Equal(HttpStatusCode.OK, new HttpClient().SendAsync(request).Result.StatusCode);
        }

        [Fact]
        public void SignedRequestsWithAnEscapedValueOrANameAloneInTheQueryAreAccepted()
        {
            var request = new HttpRequestMessage(HttpMethod.Get, Address + "/?pretty&q=a%2Cb") { Version = new Version(1, 1) };
            new AWSSigningClientHandler("es", "eu-west-1", "AKIAEXAMPLEELASTIC01", "wJalrXUtnFEMI/K7MDENG/bPxRfiCYEXAMPLEKEY").SetAuthorizationString(request);
            Assert.Equal(HttpStatusCode.OK, new HttpClient().SendAsync(request).Result.StatusCode);
        }

        [Fact]
        public void MoreLikeThisLeavesOutUnsetFrequencies()
        {
            Assert.DoesNotContain("freq", SerializationHelper.Serialize(new MoreLikeThisQuery()));
            Assert.Contains("\"min_doc_freq\":3", SerializationHelper.Serialize(new MoreLikeThisQuery { MinTermFrequency = 3 }));
        }

        static string SignInToken()
        {
            // A client-credentials token from the sign-in stand-in (stubs/AzureLogin) for the cluster's audience.
            var form = new FormUrlEncodedContent(new Dictionary<string, string> { { "client_id", "5c2e9a1d-7b3f-4e6a-9c8d-1e2f3a4b5c6d" },
                { "client_secret", "directory-reader-secret" }, { "grant_type", "client_credentials" }, { "scope", "https://elastic.contoso.com/.default" } });
            var answer = new HttpClient().PostAsync("https://localhost:8441/contoso.onmicrosoft.com/oauth2/v2.0/token", form).Result.Content.ReadAsStringAsync().Result;
            return (string)Newtonsoft.Json.Linq.JObject.Parse(answer)["access_token"];
        }

        [Fact]
        public void TokenAndApiKeySettingsSignInToTheCluster()
        {
            var token = SignInToken();
            foreach (var settings in new ElasticConnectionSettings[] { new TokenBasedAuthenticationConnectionSettings(() => token),
                new ApiKeyAuthenticationConnectionSettings("VnVhQ2ZHY0JDZGJrUW0tZTVhT3g6dWkybHAyYXhUTm1zeWFrdzl0dk5udw==") })
            {
                settings.Address = Address;
                var index = NewIndex();
                new RallaRen.ElasticSearch.Indexing.Managers.ElasticIndexManager(index, 1, settings).TryCreateIndex();
                Assert.Equal("3.0", (string)Es(index + "/_mapping")[index]["mappings"]["_meta"]["version"]);
            }
        }

        [Fact]
        public void CredentialsFileProfilesAreReadAndAMissingOneGivesEmptyKeys()
        {
            var file = System.IO.Path.GetTempFileName();
            System.IO.File.WriteAllText(file, "[p]\naws_access_key_id = AK1\naws_secret_access_key = SK1\n");
            Assert.Equal("SK1", AwsCredentialsProfileHelper.GetAwsCredentialsProfile("p", file)["SecretKey"]);
            Assert.Equal("", AwsCredentialsProfileHelper.GetAwsCredentialsProfile("other", file)["AccessKey"]);
        }

        [Fact]
        public void IndexNamesAreLowerCaseWithoutIllegalOrLeadingCharacters()
        {
            var target = new ElasticTarget();
            Assert.Equal("mydocs2024", target.GetIndexName("_-My Docs/2024?"));
            Assert.Throws<Exception>(() => target.GetIndexName("_+-"));
        }
    }
}
