using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using DorbeRex.Search.Common;
using DorbeRex.Search.DataAccess;
using DorbeRex.Toolkit.Common;
using DorbeRex.Toolkit.Common.Crawl;
using Newtonsoft.Json.Linq;
using RallaRen.AzureSearch.ConnectorsExtension;
using RallaRen.AzureSearch.Indexing;
using Targets.Tests;
using Xunit;

namespace CloudTargets.Tests
{
	/// <summary>
	/// The Azure AI Search target (001 on 002) created by DestinationFactory from its handler, against
	/// the Azure Search stand-in that run/azuresearch-server.sh starts (stubs/AzureSearch,
	/// https://127.0.0.1:8450). The Login names the service; one holding a port ("localhost:8450") is
	/// taken as its host. Every test works in an index of its own.
	/// </summary>
	public class AzureTargetTests
	{
		const string Handler = "RallaRen.AzureSearch.ConnectorsExtension.AzureTarget, RallaRen.AzureSearch.ConnectorsExtension, Version=1.0.0.0, Culture=neutral, PublicKeyToken=null";
		const string Service = "https://localhost:8450", Key = "admin-key";
		static readonly HttpClient Http = new HttpClient();

		static AzureTargetTests() => Logging.Configure();

		static string NewIndex() => "docs-" + Guid.NewGuid().ToString("N").Substring(0, 8);

		internal static ContentMetadataItem Metadata(string title, bool fullText) => new ContentMetadataItem { Title = title, IsActive = true, IsFullTextIndex = fullText, IsRetrievable = !fullText };

		static AzureTarget Create(string index, string login = "localhost:8450", int batchSize = 1000, string key = Key)
		{
			var destination = Dal.Destination(11, Handler);
			destination.TargetSystemAuthData = new LoginInformation { UserAccount = login, Password = PasswordEncryption.Encrypt(key) };
			var content = new ContentItem { Id = 12, Title = "Docs", TargetIndex = index, DestinationId = 11, TargetSpecificParameters = new AzureSearchSpecificContentParameters { AzureIndexingBatchSize = batchSize } };
			return (AzureTarget)new DestinationFactory().Create(Handler, content, Dal.For(destination, Metadata("escbase_title", true)));
		}

		static MetadataField Field(string name, string type, bool searchable = false, bool multi = false, bool refinable = false)
			=> new MetadataField { Name = name, Type = type, IsActive = true, IsRetrievable = true, IsSearchable = searchable, IsMultiValue = multi, IsRefinable = refinable };

		static readonly MetadataField[] Fields = { Field("escbase_title", "Text", searchable: true), Field("escbase_size", "Integer"), Field("escbase_modified", "DateTime"), Field("escbase_author", "Text", multi: true), Field("escbase_crawlurl", "Text"), Field("escbase_originaldocumentid", "Text", refinable: true), Field("escbaseaclread", "Text", multi: true) };

		internal static SPWMetaData Meta(SPWMetaData.DataTypeEnum type, object value, string name) => new SPWMetaData(false, type, value, name, value is Array, false);

		internal static CrawlItemData Item(string url, string title = "Q1 report")
		{
			var item = new CrawlItemData { InternalId = new CrawlItemId(url, "", "", ""), Content = new FileContent("body of " + url), CrawlUrl = url };
			item.metadata.Add(Meta(SPWMetaData.DataTypeEnum.STRING, title, "escbase_title"));
			item.metadata.Add(Meta(SPWMetaData.DataTypeEnum.STRING, url, "escbase_crawlurl"));
			return item;
		}

		internal static string Hash(string text) => Convert.ToBase64String(new SHA256Managed().ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("=", "").Replace("+", "").Replace("/", "");

		static JObject Call(HttpMethod method, string path, string body = null)
		{
			var request = new HttpRequestMessage(method, Service + path);
			request.Headers.Add("api-key", Key);
			if (body != null) request.Content = new StringContent(body, Encoding.UTF8, "application/json");
			var response = Http.SendAsync(request).Result;
			var text = response.Content.ReadAsStringAsync().Result;
			return response.IsSuccessStatusCode ? JObject.Parse(text) : null;
		}

		static JObject IndexOf(string index) => Call(HttpMethod.Get, $"/indexes('{index}')");

		static JObject Doc(string index, string id) => (JObject)Call(HttpMethod.Post, $"/indexes('{index}')/docs/search.post.search", new JObject { ["search"] = "*", ["filter"] = $"id eq '{id}'" }.ToString())["value"].SingleOrDefault();

		static AzureTarget Ready(string index)
		{
			var target = Create(index);
			target.Init();
			target.SyncMetadata(Fields);
			return Create(index);
		}

		[Fact]
		public void WithoutSettingsDescribesItsSettingsAndIndexNames()
		{
			var target = new DestinationFactory().Create(Handler);
			var info = target.GetDiscoveryInfo();
			Assert.Equal(new[] { "TextParam1" }, info.StringParameters.Select(p => p.Id));
			Assert.False(info.allowNativeOption);
			Assert.Equal("mydocs2024", target.GetIndexName("My Docs! 2024"));
			Assert.Equal("my-bigdocs", target.GetIndexName("-My---Big Docs-"));
		}

		[Fact]
		public void InitCreatesTheIndexWithItsKeyField()
		{
			var index = NewIndex();
			Create(index).Init();
			var key = IndexOf(index)["fields"].Single();
			Assert.Equal("id", (string)key["name"]);
			Assert.True((bool)key["key"]);
			Create(index).Init();
		}

		[Fact]
		public void SyncMetadataAddsFieldsByTypeAndTheFullTextField()
		{
			var index = NewIndex();
			Ready(index);
			var fields = IndexOf(index)["fields"].ToDictionary(f => (string)f["name"]);
			Assert.Equal("Edm.String", (string)fields["escbase_title"]["type"]);
			Assert.Equal("en.microsoft", (string)fields["escbase_title"]["analyzer"]);
			Assert.Equal("Edm.Int32", (string)fields["escbase_size"]["type"]);
			Assert.Equal("Edm.DateTimeOffset", (string)fields["escbase_modified"]["type"]);
			Assert.Equal("Collection(Edm.String)", (string)fields["escbase_author"]["type"]);
			Assert.True((bool)fields["escbase_originaldocumentid"]["filterable"]);
			Assert.True((bool)fields["escbase_fulltextcontent"]["searchable"]);
		}

		[Fact]
		public void AddStoresIndexFieldsAclAndTheFullTextUnderTheCrawlUrlHash()
		{
			var index = NewIndex();
			var target = Ready(index);
			var item = Item("dorberex://sql/data.txt?id=1");
			item.metadata.Add(Meta(SPWMetaData.DataTypeEnum.INTEGER, 42, "escbase_size"));
			item.metadata.Add(Meta(SPWMetaData.DataTypeEnum.STRING, new[] { "Ann", "Bob" }, "escbase_author"));
			item.metadata.Add(Meta(SPWMetaData.DataTypeEnum.STRING, new[] { "0S-1-5-21-1" }, "escbase_acl_read"));
			item.metadata.Add(Meta(SPWMetaData.DataTypeEnum.STRING, "not an index field", "escbase_notes"));
			var trace = new StringBuilder();

			var result = target.AddContent(new[] { item }, 1000, ref trace).pr.Single();
			Assert.False(result.errorFlag, result.errorMSG);
			Assert.Equal(Hash("dorberex://sql/data.txt?id=1"), result.remoteID);
			var doc = Doc(index, result.remoteID);
			Assert.Equal(42, (int)doc["escbase_size"]);
			Assert.Equal(new[] { "Ann", "Bob" }, doc["escbase_author"].Values<string>());
			// escbase_acl* properties lose their underscores to match their index field.
			Assert.Equal(new[] { "0S-1-5-21-1" }, doc["escbaseaclread"].Values<string>());
			// Full-text metadata of the content first, then the item's text.
			Assert.Equal("Q1 report\r\nbody of dorberex://sql/data.txt?id=1", (string)doc["escbase_fulltextcontent"]);
			Assert.Null(doc["escbase_notes"]);
			Assert.Contains("escbase_modified", result.warningMSG);
		}

		[Fact]
		public void UpdateReplacesTheDocumentWithTheSameId()
		{
			var index = NewIndex();
			var target = Ready(index);
			var trace = new StringBuilder();
			var id = target.AddContent(new[] { Item("dorberex://sql/a") }, 1000, ref trace).pr.Single().remoteID;
			var updated = target.UpdateContent(new[] { Item("dorberex://sql/a", "second") }, 1000, ref trace).pr.Single();
			Assert.Equal(id, updated.remoteID);
			Assert.Equal("second", (string)Doc(index, id)["escbase_title"]);
		}

		[Fact]
		public void DeleteRemovesTheDocumentAndItsChildren()
		{
			var index = NewIndex();
			var target = Ready(index);
			var trace = new StringBuilder();
			var parent = Item("dorberex://sql/p");
			var id = target.AddContent(new[] { parent }, 1000, ref trace).pr.Single().remoteID;
			var child = parent.CreateChildChunk(null);
			// A chunk keeps its parent's target id, which becomes its escbase_originaldocumentid.
			child.metadata.Add(Meta(SPWMetaData.DataTypeEnum.STRING, "chunk", "escbase_title"));
			child.metadata.Add(Meta(SPWMetaData.DataTypeEnum.STRING, "", "escbase_originaldocumentid"));
			Assert.False(target.AddContent(new[] { child }, 1000, ref trace).pr.Single().errorFlag);

			var related = target.GetRelatedItemsToDelete(new[] { new CrawlItem { remoteid = id } });
			Assert.Equal(2, related.Length);
			Assert.False(target.DeleteContent(related, ref trace).pr.Single().errorFlag);
			Assert.Empty(Call(HttpMethod.Post, $"/indexes('{index}')/docs/search.post.search", "{\"search\":\"*\"}")["value"]);
		}

		[Fact]
		public void FlushDropsTheIndex()
		{
			var index = NewIndex();
			var target = Ready(index);
			var trace = new StringBuilder();
			Assert.Equal(1, target.FlushRemoteContent(ref trace));
			Assert.Null(IndexOf(index));
		}

		[Fact]
		public void BadFieldNameAndUnreachableServiceAreReported()
		{
			var index = NewIndex();
			var target = Create(index);
			target.Init();
			var error = Assert.Throws<Exception>(() => target.SyncMetadata(new[] { Field("bad name", "Text") }));
			Assert.Contains("content reset task", error.Message);
			Assert.Contains("bad name", error.InnerException.Message);
			// A service that does not answer: the constructor only logs, Init then fails.
			Assert.ThrowsAny<Exception>(() => Create(index, "localhost:1").Init());
		}

		[Fact]
		public void AWrongKeyIsRefused()
		{
			var error = Assert.ThrowsAny<Exception>(() => Create(NewIndex(), key: "wrong-key").Init());
			Assert.Contains("Status: 403 (Forbidden)", error.Message);
		}

		[Fact]
		public void DiagnosticsNameInvalidFieldsAndVectorMistakes()
		{
			var vector = Field("embedding", "Text");
			vector.TargetSpecificParameters = new AzureSearchSpecificMetadataParameters { IsVectorField = true };
			var issues = Create(NewIndex()).MetadataDiagnostics(new[] { Field("my-field", "Text"), vector, Field("escbase_size", "Integer", searchable: true) });
			Assert.Contains(issues, i => i.Contains("(my-field)"));
			Assert.Contains(issues, i => i.StartsWith("There are 1 metadata properties that are not Numeric"));
			Assert.Contains(issues, i => i.StartsWith("There are 1 metadata properties that are not Text, but they are searchable"));
		}

		[Fact]
		public void BatchesOfTheConfiguredSizeReportEveryItem()
		{
			var index = NewIndex();
			var target = Create(index);
			target.Init();
			target.SyncMetadata(Fields);
			var small = Create(index, batchSize: 2);
			var trace = new StringBuilder();
			var results = small.AddContent(new[] { Item("dorberex://1"), Item("dorberex://2"), Item("dorberex://3") }, 1000, ref trace).pr;
			Assert.Equal(new[] { Hash("dorberex://1"), Hash("dorberex://2"), Hash("dorberex://3") }, results.Select(r => r.remoteID));
		}

		[Fact]
		public void FieldTranslationFiltersRefinersAndSearchesTextOnly()
		{
			var refiner = MetadataFieldTranslator.Translate(new MetadataField { Name = "size", Type = "Integer", IsActive = true, IsRefinable = true, IsSearchable = true }, " ");
			Assert.True(refiner.IsFilterable && refiner.IsFacetable);
			Assert.False(refiner.IsSearchable);
			Assert.Equal("en.microsoft", refiner.Analyzer);
			var exact = MetadataFieldTranslator.Translate(new MetadataField { Name = "code", Type = "Text", ExactMatch = true, IsSearchable = true }, "fr.lucene");
			Assert.True(exact.IsFilterable && exact.IsSearchable);
			Assert.False(exact.IsFacetable);
			Assert.Null(exact.VectorParameters);
		}

		[Fact]
		public void KeysWithOtherCharactersTravelAsBase64()
		{
			var manager = new AzureIndexManager("localhost:8450", Key, "unused", "", 10);
			Assert.Equal("abc-_=", manager.EscapeAzureKey("abc-_="));
			var escaped = manager.EscapeAzureKey("a/b c");
			Assert.Equal("base64_" + Convert.ToBase64String(Encoding.UTF8.GetBytes("a/b c")), escaped);
			Assert.Equal("a/b c", manager.UnescapeAzureKey(escaped));
		}

		[Fact]
		public void MergedResultsFailWhenAnyItemFails()
		{
			var merged = new[] { new AzureIndexingResult { Key = "a", Succeeded = true }, new AzureIndexingResult { Key = "b", Succeeded = false, ErrorMessage = "x", WarningMessages = new List<string> { "w" } } }.MergeResults();
			Assert.False(merged.Succeeded);
			Assert.Equal("a", merged.Key);
			Assert.Equal("Item with key [b] failed with error: x", merged.ErrorMessage);
			Assert.Equal(new[] { "w" }, merged.WarningMessages);
		}
	}
}
