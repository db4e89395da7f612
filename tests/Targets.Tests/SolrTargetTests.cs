using System;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using DorbeRex.Search.Common;
using DorbeRex.Search.DataAccess;
using DorbeRex.Search.DataAccess.DbImpl;
using DorbeRex.Toolkit.Common;
using DorbeRex.Toolkit.Common.Crawl;
using Newtonsoft.Json.Linq;
using RallaRen.SolrIndexCommon;
using RallaRen.SolrSearch.ConnectorsExtension;
using Xunit;

namespace Targets.Tests
{
	/// <summary>
	/// The Solr targets (025 on 024) against the Solr stand-in that run/solr-server.sh starts
	/// (stubs/Solr, http://127.0.0.1:8448/solr). Their configured constructor cannot run here: the
	/// base it calls first (029's iDestinationBase) opens the cache database, a SQL Server. Without
	/// settings, DestinationFactory builds them as the admin site does for discovery and diagnostics;
	/// for the jobs that reach Solr, Cloud and StandAlone below are the targets as that constructor
	/// leaves them. Every test works in a collection or core of its own.
	/// </summary>
	public class SolrTargetTests
	{
		const string Address = "http://127.0.0.1:8448";
		const string CloudHandler = "RallaRen.SolrSearch.ConnectorsExtension.SolrTarget, RallaRen.SolrSearch.ConnectorsExtension, Version=1.0.0.0, Culture=neutral, PublicKeyToken=null";
		const string StandAloneHandler = "RallaRen.SolrSearch.ConnectorsExtension.StandAloneTarget, RallaRen.SolrSearch.ConnectorsExtension, Version=1.0.0.0, Culture=neutral, PublicKeyToken=null";
		static readonly HttpClient Http = new HttpClient();

		static SolrTargetTests() => Logging.Configure();

		/// <summary>
		/// SolrTarget as its constructor leaves it: address from TextParam1, the content's TargetIndex,
		/// configuration name from TextParam2, no login, 30 s; the processor built as its own
		/// GetIndexProcessor builds it.
		/// </summary>
		class Cloud : SolrTarget
		{
			readonly string _address, _collection, _config;
			public Cloud(string collection, string config = "", string address = Address) { _collection = collection; _config = config; _address = address; }
			protected override ISolrIndexProcessor GetIndexProcessor() => new SolrIndexCloudProcessor(new SolrCommunication(_address, "", "", 30000), _collection, _config);
		}

		/// <summary>StandAloneTarget likewise: its fixed configuration and schema names, no server or configuration folder.</summary>
		class StandAlone : StandAloneTarget
		{
			readonly string _core;
			public StandAlone(string core) { _core = core; }
			protected override ISolrIndexProcessor GetIndexProcessor() => new SolrIndexStandAloneProcessor(new SolrCommunication(Address, "", "", 30000), _core, "solrconfig.xml", "managed-schema", "", "", _manuallyCreatedIndex);
		}

		static string NewName(string prefix) => prefix + "_" + Guid.NewGuid().ToString("N").Substring(0, 8);

		static JObject Solr(string path) => JObject.Parse(Http.GetStringAsync(Address + "/solr/" + path).Result);

		/// <summary>A core made by hand, as the stand-alone target expects by default.</summary>
		static string NewCore() { var core = NewName("core"); Solr("admin/cores?action=CREATE&configSet=_default&name=" + core); return core; }

		static JToken Doc(string index, string id) => Solr(index + "/get?id=" + Uri.EscapeDataString(id))["doc"];

		static SPWMetaData Meta(SPWMetaData.DataTypeEnum type, object value, string name) => new SPWMetaData(false, type, value, name, value is Array, false);

		static CrawlItemData Item(string url, string title = "Q1 report", string content = "body")
		{
			var item = new CrawlItemData { InternalId = new CrawlItemId(url, "", "", ""), Content = new FileContent(content) };
			item.metadata.Add(Meta(SPWMetaData.DataTypeEnum.SPWMDataString, title, "escbase_title"));
			item.metadata.Add(Meta(SPWMetaData.DataTypeEnum.SPWMDataString, url, "escbase_crawlurl"));
			return item;
		}

		static MetadataField Field(string name, string type, bool retrievable = true, bool searchable = false, bool fullText = false, bool multi = false, bool active = true)
			=> new MetadataField { Name = name, Type = type, IsActive = active, IsRetrievable = retrievable, IsSearchable = searchable, FullTextIndex = fullText, IsMultiValue = multi };

		static ProcessResultWrapper Add(Target target, params CrawlItemData[] items) { var trace = new StringBuilder(); return target.AddContent(items, 1000, ref trace); }

		static string Hash(string text) => Convert.ToBase64String(new SHA256Managed().ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("=", "").Replace("+", "").Replace("/", "");

		[Fact]
		public void WithoutSettingsEachTargetDescribesItsSettingsAndIndexNames()
		{
			var cloud = new DestinationFactory().Create(CloudHandler);
			var info = cloud.GetDiscoveryInfo();
			Assert.Equal(new[] { "TextParam1", "TextParam2", "TextParam4" }, info.StringParameters.Select(p => p.Id));
			Assert.Equal(new[] { true, false, false }, info.StringParameters.Select(p => p.Required));
			Assert.False(info.allowNativeOption);
			var standAlone = new DestinationFactory().Create(StandAloneHandler).GetDiscoveryInfo();
			Assert.Equal(new[] { "TextParam1", "TextParam4" }, standAlone.StringParameters.Select(p => p.Id));
			Assert.True(standAlone.allowNativeOption);
			// A collection name keeps letters, digits, '.', '_' and '-', and never starts with '-'.
			Assert.Equal("MyDocs", cloud.GetIndexName("-My Docs!"));
			Assert.Equal("Sales.2024_Q1-eu", cloud.GetIndexName("Sales.2024_Q1-eu"));
		}

		[Fact]
		public void ConfiguredConstructorNeedsTheCacheDatabase()
		{
			// Both targets' constructors call iDestinationBase's first, which opens the cache database.
			var destination = Dal.Destination(7, CloudHandler, ("TextParam1", Address));
			var content = new ContentItem { Id = 8, Title = "Docs", TargetIndex = NewName("docs"), DestinationId = 7 };
			var error = Record.Exception(() => new DestinationFactory().Create(CloudHandler, content, Dal.For(destination)));
			Assert.IsType<CacheDbConnectionHelper.CacheDbConnectionFailedException>(error.InnerException);
		}

		[Fact]
		public void CloudInitCreatesTheCollectionWithAStoredCombinedTextField()
		{
			var collection = NewName("docs");
			new Cloud(collection).Init();
			Assert.Contains(collection, Solr("admin/collections?action=LIST")["collections"].Values<string>());
			// Made from _default, whose _text_ is not stored: Init stores it for hit highlighting.
			var text = Solr(collection + "/schema/fields")["fields"].Single(f => (string)f["name"] == "_text_");
			Assert.True((bool)text["stored"]);
			new Cloud(collection).Init();
		}

		[Fact]
		public void CloudWithANamedConfigsetIndexesAndASecondSyncAddsTheNewProperty()
		{
			// The configset Solr made for another collection, so the schema changes stay with this test.
			var other = NewName("docs");
			new Cloud(other).Init();
			var collection = NewName("docs");
			var target = new Cloud(collection, other + ".AUTOCREATED");
			target.Init();
			target.SyncMetadata(new[] { Field("escbase_title", "Text") });
			target.SyncMetadata(new[] { Field("escbase_title", "Text"), Field("escbase_size", "Integer") });
			Assert.Equal("pint", (string)Solr(collection + "/schema/fields")["fields"].Single(f => (string)f["name"] == "escbase_size")["type"]);
			var item = Item("dorberex://sql/data.txt?id=1");
			item.metadata.Add(Meta(SPWMetaData.DataTypeEnum.SPWMDataInt, 42, "escbase_size"));
			var result = Add(target, item).pr.Single();
			Assert.False(result.errorFlag);
			Assert.Equal(42, (int)Doc(collection, result.remoteID)["escbase_size"]);
			Assert.StartsWith("Configuration 'missing' was not found.", Assert.Throws<Exception>(() => new Cloud(NewName("docs"), "missing").Init()).Message);
		}

		[Fact]
		public void StandAloneInitFindsTheCoreMadeByHandAndRefusesAMissingOne()
		{
			new StandAlone(NewCore()).Init();
			var missing = NewName("core");
			Assert.Equal("Manually created Index:" + missing + " not found.", Assert.Throws<Exception>(() => new StandAlone(missing).Init()).Message);
		}

		[Fact]
		public void AddIndexesMappedFieldsByTypeAndTheCombinedText()
		{
			var collection = NewName("docs");
			var target = new Cloud(collection);
			target.Init();
			target.SyncMetadata(new[] {
				Field("escbase_title", "Text", searchable: true, fullText: true), Field("escbase_author", "Text", multi: true),
				Field("escbase_size", "Integer"), Field("escbase_modified", "DateTime"), Field("escbase_draft", "Boolean"),
				Field("escbase_summary", "Text", retrievable: false, fullText: true), Field("escbase_crawlurl", "Text"), Field("ProductName", "Text") });
			var item = Item("dorberex://sql/data.txt?id=1");
			item.metadata.Add(Meta(SPWMetaData.DataTypeEnum.SPWMDataString, new[] { "Ann", "Bob" }, "escbase_author"));
			item.metadata.Add(Meta(SPWMetaData.DataTypeEnum.SPWMDataInt, 42, "escbase_size"));
			item.metadata.Add(Meta(SPWMetaData.DataTypeEnum.SPWMDataDateTime, new DateTime(2024, 3, 1, 10, 0, 0), "escbase_modified"));
			item.metadata.Add(Meta(SPWMetaData.DataTypeEnum.SPWMDataBool, false, "escbase_draft"));
			item.metadata.Add(Meta(SPWMetaData.DataTypeEnum.SPWMDataString, "quarterly figures", "escbase_summary"));
			item.metadata.Add(Meta(SPWMetaData.DataTypeEnum.SPWMDataString, "not mapped", "escbase_notes"));
			item.metadata.Add(Meta(SPWMetaData.DataTypeEnum.SPWMDataString, "Widget", "productname"));

			var result = Add(target, item).pr.Single();
			Assert.False(result.errorFlag);
			var doc = Doc(collection, result.remoteID);
			Assert.Equal("Q1 report", (string)doc["escbase_title"]);
			Assert.Equal("Q1 report", (string)doc["escbase_title_analyzed"]);
			Assert.Equal(new[] { "Ann", "Bob" }, doc["escbase_author"].Values<string>());
			Assert.Equal(42, (int)doc["escbase_size"]);
			Assert.Equal("2024-03-01T10:00:00Z", doc["escbase_modified"].ToString(Newtonsoft.Json.Formatting.None).Trim('"'));
			Assert.False((bool)doc["escbase_draft"]);
			// Properties match their field ignoring case and fill it under the field's own name.
			Assert.Equal("Widget", (string)doc["ProductName"]);
			// Full-text values in metadata order, the content last; a full-text-only field is no field.
			Assert.Equal(new[] { "Q1 report", "quarterly figures", "body" }, doc["_text_"].Values<string>());
			Assert.Null(doc["escbase_summary"]);
			Assert.Null(doc["escbase_notes"]);
		}

		[Fact]
		public void DocumentIdIsTheHashOfTheLowerCasedCrawlUrlSoARecasedUpdateReplacesIt()
		{
			var collection = NewName("docs");
			var target = new Cloud(collection);
			target.Init();
			target.SyncMetadata(new[] { Field("escbase_title", "Text") });
			var added = Add(target, Item("dorberex://sql/Data.txt?id=A", "first")).pr.Single();
			Assert.Equal(Hash("dorberex://sql/data.txt?id=a"), added.remoteID);
			var trace = new StringBuilder();
			var updated = target.UpdateContent(new[] { Item("DORBEREX://sql/data.txt?id=a", "second") }, 1000, ref trace).pr.Single();
			Assert.Equal(added.remoteID, updated.remoteID);
			Assert.Equal("second", (string)Doc(collection, added.remoteID)["escbase_title"]);
		}

		[Fact]
		public void DeleteRemovesTheDocumentByItsRemoteId()
		{
			var collection = NewName("docs");
			var target = new Cloud(collection);
			target.Init();
			var id = Add(target, Item("dorberex://sql/data.txt?id=1")).pr.Single().remoteID;
			var trace = new StringBuilder();
			Assert.False(target.DeleteContent(new[] { new CrawlItem { id = "1", remoteid = id } }, ref trace).pr.Single().errorFlag);
			Assert.Equal(JTokenType.Null, Doc(collection, id).Type);
			Assert.Equal(0, (int)Solr(collection + "/select?q=*:*&rows=0")["response"]["numFound"]);
		}

		[Fact]
		public void CloudFlushDropsTheCollection()
		{
			var collection = NewName("docs");
			var target = new Cloud(collection);
			target.Init();
			var trace = new StringBuilder();
			Assert.Equal(1, target.FlushRemoteContent(ref trace));
			Assert.DoesNotContain(collection, Solr("admin/collections?action=LIST")["collections"].Values<string>());
		}

		[Fact]
		public void StandAloneFlushEmptiesTheCoreAndKeepsIt()
		{
			var core = NewCore();
			var target = new StandAlone(core);
			Add(target, Item("dorberex://sql/data.txt?id=1"), Item("dorberex://sql/data.txt?id=2"));
			var trace = new StringBuilder();
			Assert.Equal(1, target.FlushRemoteContent(ref trace));
			Assert.Equal(0, (int)Solr(core + "/select?q=*:*&rows=0")["response"]["numFound"]);
			Assert.NotNull(Solr("admin/cores")["status"][core]);
		}

		[Fact]
		public void SyncMetadataAddsActiveFieldsByType()
		{
			var core = NewCore();
			var target = new StandAlone(core);
			var fields = new[] { Field("escbase_title", "Text", searchable: true), Field("escbase_size", "Integer"), Field("escbase_old", "Text", active: false) };
			target.SyncMetadata(fields);
			var schema = Solr(core + "/schema/fields")["fields"].ToDictionary(f => (string)f["name"], f => (string)f["type"]);
			Assert.Equal("string", schema["escbase_title"]);
			Assert.Equal("text_general", schema["escbase_title_analyzed"]);
			Assert.Equal("pint", schema["escbase_size"]);
			Assert.False(schema.ContainsKey("escbase_old"));
		}

		[Fact]
		public void ASecondSyncWithTheNameRecasedDoesNotAddTheFieldAgain()
		{
			var core = NewCore();
			var target = new StandAlone(core);
			target.SyncMetadata(new[] { Field("ProductName", "Text") });
			target.SyncMetadata(new[] { Field("productname", "Text") });
			Assert.Single(Solr(core + "/schema/fields")["fields"], f => (string)f["name"] == "ProductName");
		}

		[Fact]
		public void MetadataDiagnosticsAskForAnActiveCrawlUrl()
		{
			var target = new DestinationFactory().Create(CloudHandler);
			Assert.Empty(target.MetadataDiagnostics(new MetadataField[0]));
			Assert.Equal(new[] { "The escbase_crawlurl is disabled; please enable it." }, target.MetadataDiagnostics(new[] { Field("escbase_crawlurl", "Text", active: false) }));
			Assert.Empty(target.GetDiagnosticInformation(new ContentMetadataItem[0]));
		}

		[Fact]
		public void ItemWithoutCrawlUrlFailsTheBatchBeforeAnythingIsSent()
		{
			var collection = NewName("docs");
			var target = new Cloud(collection);
			target.Init();
			var noUrl = new CrawlItemData { InternalId = new CrawlItemId("2", "", "", ""), Content = new FileContent("x") };
			Assert.Throws<ArgumentException>(() => Add(target, Item("dorberex://sql/data.txt?id=1"), noUrl));
			Assert.Equal(JTokenType.Null, Doc(collection, Hash("dorberex://sql/data.txt?id=1")).Type);
		}

		[Fact]
		public void DocumentSolrRefusesFailsEveryItemOfTheBatch()
		{
			var collection = NewName("docs");
			var target = new Cloud(collection);
			target.Init();
			target.SyncMetadata(new[] { Field("escbase_size", "Integer") });
			var big = Item("dorberex://sql/data.txt?id=2");
			big.metadata.Add(Meta(SPWMetaData.DataTypeEnum.SPWMDataString, "big", "escbase_size"));
			var result = Add(target, Item("dorberex://sql/data.txt?id=1"), big);
			Assert.All(result.pr, r => Assert.True(r.errorFlag));
		}

		[Fact]
		public void UnreachableServerFailsInit()
		{
			var error = Assert.Throws<AggregateException>(() => new Cloud(NewName("docs"), address: "http://127.0.0.1:9").Init());
			Assert.IsType<HttpRequestException>(error.InnerException);
		}
	}
}
