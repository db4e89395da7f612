using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using DorbeRex.Search.Common;
using DorbeRex.Search.DataAccess;
using DorbeRex.Toolkit.Common;
using DorbeRex.Toolkit.Common.Crawl;
using Newtonsoft.Json.Linq;
using RallaRen.ElasticSearch.ConnectorsExtension;
using Targets.Tests;
using Xunit;

namespace ElasticTargets.Tests
{
    /// <summary>
    /// The Elastic and OpenSearch targets (007 on 008 and 006), created by DestinationFactory from
    /// their handlers as a crawl creates a target, against the stand-in that run/elastic-server.sh
    /// starts (stubs/Elastic, http://127.0.0.1:8449); the app sign-in target gets its token from
    /// the sign-in stand-in (stubs/AzureLogin, https://localhost:8441). Every test works in an
    /// index of its own.
    /// </summary>
    public class ElasticTargetTests
    {
        public const string Address = "http://127.0.0.1:8449";
        const string Ns = "RallaRen.ElasticSearch.ConnectorsExtension.";
        const string Asm = ", RallaRen.ElasticSearch.ConnectorsExtension, Version=1.0.0.0, Culture=neutral, PublicKeyToken=null";
        public const string Elastic = Ns + "ElasticTarget" + Asm, AppAuth = Ns + "ElasticTargetAppAuth" + Asm, OpenSearch = Ns + "OpenSearchTarget" + Asm,
            Aws = Ns + "AwsOpensearchTarget" + Asm, AwsFile = Ns + "AwsOpensearchCredentialsFileTarget" + Asm;
        const string AwsKey = "AKIAEXAMPLEELASTIC01", AwsSecret = "wJalrXUtnFEMI/K7MDENG/bPxRfiCYEXAMPLEKEY";
        static readonly HttpClient Http = new HttpClient();

        static ElasticTargetTests()
        {
            Logging.Configure();
            Http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.ASCII.GetBytes("elastic:elastic-secret")));
        }

        public static string NewIndex() => "docs_" + Guid.NewGuid().ToString("N").Substring(0, 8);

        public static JObject Es(string path)
        {
            var answer = Http.GetAsync(Address + "/" + path).Result;
            return JObject.Parse(answer.Content.ReadAsStringAsync().Result);
        }

        public static string DocId(string url) => Convert.ToBase64String(new SHA256Managed().ComputeHash(Encoding.UTF8.GetBytes(url.ToLowerInvariant()))).Replace("=", "").Replace("+", "").Replace("/", "");

        public static SPWMetaData Meta(SPWMetaData.DataTypeEnum type, object value, string name) => new SPWMetaData(false, type, value, name, value is Array, false);

        public static CrawlItemData Item(string url, string title = "Q1 report", string content = "body")
        {
            var item = new CrawlItemData { InternalId = new CrawlItemId(url, "", "", ""), Content = new FileContent(content) };
            item.metadata.Add(Meta(SPWMetaData.DataTypeEnum.SPWMDataString, title, "escbase_title"));
            item.metadata.Add(Meta(SPWMetaData.DataTypeEnum.SPWMDataString, url, "escbase_crawlurl"));
            return item;
        }

        public static ContentMetadataItem Schema(string title, bool fullText = false, bool retrievable = true)
            => new ContentMetadataItem { Title = title, IsActive = true, IsRetrievable = retrievable, IsFullTextIndex = fullText };

        static MetadataField Field(string name, string type = "Text") => new MetadataField { Name = name, Type = type, IsActive = true, IsRetrievable = true };

        /// <summary>A target as a crawl creates it: its stored settings and login, the content's index and metadata.</summary>
        public static IDestination Create(string handler, string index, string login, string password, (string, object)[] settings, params ContentMetadataItem[] metadata)
        {
            var destination = Dal.Destination(11, handler, settings);
            destination.TargetSystemAuthData = new LoginInformation { UserAccount = login, Password = PasswordEncryption.Encrypt(password) };
            var content = new ContentItem { Id = 12, Title = "Docs", TargetIndex = index, DestinationId = 11 };
            return new DestinationFactory().Create(handler, content, Dal.For(destination, metadata));
        }

        static IDestination Create(string handler, string index, params ContentMetadataItem[] metadata)
        {
            var credentialsFile = Path.Combine(Path.GetTempPath(), "elastic-targets-aws-credentials");
            File.WriteAllText(credentialsFile, $"[rallaren]\naws_access_key_id = {AwsKey}\naws_secret_access_key = {AwsSecret}\n");
            switch (handler)
            {
                case AppAuth:
                    return Create(handler, index, "5c2e9a1d-7b3f-4e6a-9c8d-1e2f3a4b5c6d", "directory-reader-secret", new (string, object)[] { ("ElasticUrl", Address), ("AzureTenant", "contoso.onmicrosoft.com"),
                        ("AzureScope", "https://elastic.contoso.com/.default"), ("MsLoginEndpoint", "https://localhost:8441") }, metadata);
                case Aws:
                    return Create(handler, index, AwsKey, AwsSecret, new (string, object)[] { ("ElasticUrl", Address), ("AwsRegion", "eu-west-1") }, metadata);
                case AwsFile:
                    return Create(handler, index, "", "", new (string, object)[] { ("ElasticUrl", Address), ("AwsRegion", "eu-west-1"), ("AwsProfileName", "rallaren"), ("CredentialsLocationFile", credentialsFile) }, metadata);
                default:
                    return Create(handler, index, "elastic", "elastic-secret", new (string, object)[] { ("ElasticUrl", Address), ("ElasticConnection", "20") }, metadata);
            }
        }

        [Fact]
        public void EachTargetDescribesItsSettings()
        {
            var factory = new DestinationFactory();
            Assert.Equal(new[] { "ElasticUrl", "ElasticConnection" }, factory.Create(Elastic).GetDiscoveryInfo().StringParameters.Select(p => p.Id));
            Assert.Equal(new[] { "ElasticUrl", "ElasticConnection", "AzureTenant", "AzureScope", "MsLoginEndpoint" }, factory.Create(AppAuth).GetDiscoveryInfo().StringParameters.Select(p => p.Id));
            var openSearch = factory.Create(OpenSearch).GetDiscoveryInfo();
            Assert.Equal(("OpenSearch address", true), (openSearch.StringParameters[0].Prompt, openSearch.Login));
            Assert.Equal(new[] { "ElasticUrl", "ElasticConnection", "AwsRegion" }, factory.Create(Aws).GetDiscoveryInfo().StringParameters.Select(p => p.Id));
            Assert.Equal(new[] { "AwsProfileName", "CredentialsLocationFile", "AwsRegion", "ElasticUrl", "ElasticConnection" }, factory.Create(AwsFile).GetDiscoveryInfo().StringParameters.Select(p => p.Id));
            Assert.False(factory.Create(AwsFile).GetDiscoveryInfo().Login);
        }

        [Theory]
        [InlineData(Elastic)]
        [InlineData(OpenSearch)]
        public void InitCreatesTheIndexAndAddIndexesTheItem(string handler)
        {
            var index = NewIndex();
            var target = Create(handler, index, Schema("escbase_title", fullText: true), Schema("escbase_crawlurl"));
            target.SyncMetadata(new[] { Field("escbase_title"), Field("escbase_crawlurl") });
            Assert.Equal("3.0", (string)Es(index + "/_mapping")[index]["mappings"]["_meta"]["version"]);

            var added = target.AddContent(new[] { Item("dorberex://sql/a?id=1") }, 1000);
            Assert.False(added.errorFlag);
            Assert.Equal(DocId("dorberex://sql/a?id=1"), added.pr.Single().remoteID);
            var doc = Es(index + "/_doc/" + added.pr.Single().remoteID)["_source"];
            Assert.Equal("Q1 report", (string)doc["escbase_title"]);
            Assert.Equal("Q1 report\r\nbody".Replace("\r\n", Environment.NewLine), (string)doc["escbase_fulltextcontent"]);
        }

        [Theory]
        [InlineData(Aws)]
        [InlineData(AwsFile)]
        public void AwsTargetsIndexDeleteAndFlushWithSignedRequests(string handler)
        {
            var index = NewIndex();
            var target = Create(handler, index, Schema("escbase_title"), Schema("escbase_crawlurl"));
            target.SyncMetadata(new[] { Field("escbase_title") });
            var added = target.AddContent(new[] { Item("dorberex://sql/a?id=1"), Item("dorberex://sql/a?id=2") }, 1000).pr;
            Assert.False(target.DeleteContent(new[] { new CrawlItem { remoteid = added[0].remoteID } }).pr.Single().errorFlag);
            Assert.False((bool)Es(index + "/_doc/" + added[0].remoteID)["found"]);
            Assert.Equal("Q1 report", (string)Es(index + "/_doc/" + added[1].remoteID)["_source"]["escbase_title"]);
            var trace = new StringBuilder();
            Assert.Equal(1, target.FlushRemoteContent(ref trace));
            Assert.Equal(404, (int)Es(index)["status"]);
        }

        [Fact]
        public void AwsTargetWithAWrongSecretKeyIsRefused()
        {
            var wrong = Create(Aws, NewIndex(), AwsKey, "wrong-secret", new (string, object)[] { ("ElasticUrl", Address), ("AwsRegion", "eu-west-1") });
            var error = Assert.Throws<ArgumentException>(() => wrong.SyncMetadata(new MetadataField[0]));
            Assert.Contains("Status code: Forbidden", error.Message);
        }

        [Fact]
        public void AppSignInTargetValidatesTheSignInAuthorityAtMicrosoft()
        {
            // MSAL is told to validate the authority, which it does through Microsoft's public
            // instance discovery host, not reachable here, before asking the sign-in stand-in.
            var error = Assert.ThrowsAny<Exception>(() => Create(AppAuth, NewIndex()).SyncMetadata(new MetadataField[0]));
            Assert.Contains("No such host is known", error.Message);
        }

        [Fact]
        public void UpdateDeleteAndFlushReachTheIndex()
        {
            var index = NewIndex();
            var target = Create(Elastic, index, Schema("escbase_title"), Schema("escbase_crawlurl"), Schema("escbase_originaldocumentid"));
            target.SyncMetadata(new[] { Field("escbase_title") });
            // An item and a chunk of it, which is indexed under an id of the server's, naming the item.
            var item = Item("dorberex://sql/a?id=1");
            var chunk = item.CreateChildChunk(null);
            chunk.metadata.Add(Meta(SPWMetaData.DataTypeEnum.SPWMDataString, "", "escbase_originaldocumentid"));
            var added = target.AddContent(new[] { item, chunk }, 1000).pr;
            var (id, chunkId) = (added[0].remoteID, added[1].remoteID);
            Assert.Equal(DocId("dorberex://sql/a?id=1"), (string)Es(index + "/_doc/" + chunkId)["_source"]["escbase_originaldocumentid"]);
            Assert.Equal(new[] { chunkId }, target.GetExistingChildItemIds(new[] { item }, "escbase_originaldocumentid"));
            target.UpdateContent(new[] { Item("dorberex://sql/a?id=1", "Q2 report") }, 1000);
            Assert.Equal("Q2 report", (string)Es(index + "/_doc/" + id)["_source"]["escbase_title"]);

            // Deletion asks the index for the item and the chunks made from it, then deletes them by id.
            var related = target.GetRelatedItemsToDelete(new[] { new CrawlItem { remoteid = id } });
            Assert.Equal(new[] { id, chunkId }, related.Select(r => r.remoteid));
            var deleted = target.DeleteContent(related);
            Assert.False(deleted.pr.Single().errorFlag);
            Assert.False((bool)Es(index + "/_doc/" + id)["found"]);

            var trace = new StringBuilder();
            Assert.Equal(1, target.FlushRemoteContent(ref trace));
            Assert.Equal(404, (int)Es(index)["status"]);
        }

        [Fact]
        public void SecondInitChecksTheIndexVersion()
        {
            var index = NewIndex();
            Create(Elastic, index).SyncMetadata(new MetadataField[0]);
            Create(Elastic, index).SyncMetadata(new MetadataField[0]);
            // An index made by another program has no version in its mapping's _meta.
            var other = NewIndex();
            Http.PutAsync(Address + "/" + other, new StringContent("{}", Encoding.UTF8, "application/json")).Wait();
            var error = Assert.Throws<ApplicationException>(() => Create(Elastic, other).SyncMetadata(new MetadataField[0]));
            Assert.Equal("The index schema is obsolete. Please upgrade it according to the documentation!", error.Message);
        }

        [Fact]
        public void DiagnosticsNameVectorFieldsThatAreNotNumeric()
        {
            var target = Create(Elastic, NewIndex());
            var vector = Field("escbase_embedding");
            vector.TargetSpecificParameters = new ElasticSearchSpecificMetadataParameters { IsVectorField = true };
            var log = target.MetadataDiagnostics(new[] { Field("escbase_title"), vector });
            Assert.Contains("There are 1 metadata properties that are not Numeric, but marked as vector fields. Make sure to create vector metadata properties with data type as Numeric.", log);
            Assert.Empty(target.MetadataDiagnostics(new MetadataField[0]));
        }

        [Fact]
        public void AFieldTypeClashFailsThatItemOnly()
        {
            var index = NewIndex();
            var target = Create(Elastic, index, Schema("escbase_title"), Schema("escbase_crawlurl"), Schema("escbase_size"));
            target.SyncMetadata(new[] { Field("escbase_size", "Integer") });
            var first = Item("dorberex://sql/a?id=1");
            first.metadata.Add(Meta(SPWMetaData.DataTypeEnum.SPWMDataInt, 42, "escbase_size"));
            Assert.False(target.AddContent(new[] { first }, 1000).errorFlag);
            var second = Item("dorberex://sql/a?id=2");
            second.metadata.Add(Meta(SPWMetaData.DataTypeEnum.SPWMDataString, "large", "escbase_size"));
            var result = target.AddContent(new[] { second }, 1000);
            Assert.True(result.errorFlag);
            Assert.StartsWith("failed to parse field [escbase_size] of type [long]", result.pr.Single().errorMSG);
        }

        [Fact]
        public void BadCredentialsAndAnUnreachableServerAreReported()
        {
            var wrong = Create(Elastic, NewIndex(), "elastic", "wrong", new (string, object)[] { ("ElasticUrl", Address) });
            var error = Assert.Throws<ArgumentException>(() => wrong.SyncMetadata(new MetadataField[0]));
            Assert.Contains("Status code: Unauthorized", error.Message);
            // Nothing listens on port 9 here: the target's constructor cannot learn the server's version.
            var unreachable = Record.Exception(() => Create(Elastic, NewIndex(), "elastic", "elastic-secret", new (string, object)[] { ("ElasticUrl", "http://127.0.0.1:9") }));
            Assert.Equal("Connection refused", Assert.IsType<HttpRequestException>(unreachable.InnerException).Message);
        }
    }
}
