using System;
using System.Linq;
using System.Reflection;
using System.Text;
using Amazon.Kendra;
using DorbeRex.Search.Common;
using DorbeRex.Search.DataAccess;
using DorbeRex.Search.DataAccess.DbImpl;
using DorbeRex.Toolkit.Common;
using DorbeRex.Toolkit.Common.Crawl;
using RallaRen.KendraIndexCommon;
using RallaRen.KendraIndexCommon.Model;
using RallaRen.KendraSearch.ConnectorsExtension;
using Targets.Tests;
using Xunit;
using static CloudTargets.Tests.AzureTargetTests;

namespace CloudTargets.Tests
{
	/// <summary>
	/// The Kendra target (010 on 009) against the Kendra stand-in that run/kendra-server.sh starts
	/// (stubs/Kendra, http://127.0.0.1:8451, index "search-index" made by hand as Kendra indexes are),
	/// through the Kendra client stand-in (stubs/AWSSDK.Kendra). Its configured constructor cannot run
	/// here: the base it calls first (029's iDestinationBase) opens the cache database, a SQL Server.
	/// Without settings DestinationFactory builds it as the admin site does for discovery; for the
	/// jobs that reach Kendra, Configured is the target as that constructor leaves it. Every test
	/// works in a data source of its own.
	/// </summary>
	public class KendraTargetTests
	{
		const string Handler = "RallaRen.KendraSearch.ConnectorsExtension.KendraTarget, RallaRen.KendraSearch.ConnectorsExtension, Version=1.0.0.0, Culture=neutral, PublicKeyToken=null";
		const string Endpoint = "http://127.0.0.1:8451", Index = "search-index";

		static KendraTargetTests() => Logging.Configure();

		/// <summary>
		/// KendraTarget as its constructor leaves it for an Endpoint setting (TextParam4), the index
		/// name (TextParam3), no role and the content's TargetIndex as data source: the constructor's
		/// private fields set to what it sets them to.
		/// </summary>
		class Configured : KendraTarget
		{
			public Configured(string dataSource, string endpoint = Endpoint)
			{
				var client = new AmazonKendraClient("AKIDEXAMPLE", "kendra-secret", new AmazonKendraConfig { ServiceURL = endpoint });
				Set("_kendraClient", client);
				Set("_indexName", Index);
				Set("_dataSourceName", dataSource);
				Set("_indexProcessor", new KendraIndexProcessor(client, "", Index, dataSource, false));
			}

			void Set(string name, object value) => typeof(KendraTarget).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(this, value);
		}

		static string NewSource() => "docs_" + Guid.NewGuid().ToString("N").Substring(0, 8);

		static KendraIndexProcessor Processor(string source) => new KendraIndexProcessor(new AmazonKendraClient("AKIDEXAMPLE", "kendra-secret", new AmazonKendraConfig { ServiceURL = Endpoint }), "", Index, source, false);

		static int Documents() => Processor("none").Schema.DocCount;

		static MetadataField Field(string name, string type, bool searchable = false, bool multi = false, bool refinable = false, bool fullText = false, bool retrievable = true)
			=> new MetadataField { Name = name, Type = type, IsActive = true, IsRetrievable = retrievable, IsSearchable = searchable, IsMultiValue = multi, IsRefinable = refinable, FullTextIndex = fullText };

		static Configured Ready(string source)
		{
			var target = new Configured(source);
			target.Init();
			target.SyncMetadata(new[] { Field("escbase_title", "Text"), Field("pages", "Integer"), Field("escbase_lastupdateutc", "DateTime"), Field("escbasebadocacl", "Text", multi: true), Field("topic", "Text", searchable: true), Field("notes", "Text", fullText: true, retrievable: false) });
			return target;
		}

		[Fact]
		public void WithoutSettingsDescribesItsSettings()
		{
			var info = new DestinationFactory().Create(Handler).GetDiscoveryInfo();
			Assert.Equal(new[] { "TextParam1", "TextParam2", "TextParam3", "TextParam4" }, info.StringParameters.Select(p => p.Id));
			Assert.Equal(new[] { false, false, true }, info.StringParameters.Take(3).Select(p => p.Required));
			Assert.True(info.allowNativeOption);
		}

		[Fact]
		public void ConfiguredConstructorNeedsTheCacheDatabase()
		{
			var destination = Dal.Destination(21, Handler, ("TextParam3", Index), ("TextParam4", Endpoint));
			var content = new ContentItem { Id = 22, Title = "Docs", TargetIndex = NewSource(), DestinationId = 21 };
			var error = Record.Exception(() => new DestinationFactory().Create(Handler, content, Dal.For(destination)));
			Assert.IsType<CacheDbConnectionHelper.CacheDbConnectionFailedException>(error.InnerException);
		}

		[Fact]
		public void InitCreatesTheDataSourceOnce()
		{
			var source = NewSource();
			Assert.False(Processor(source).DataSourceExists());
			new Configured(source).Init();
			new Configured(source).Init();
			Assert.True(Processor(source).DataSourceExists());
		}

		[Fact]
		public void SyncMetadataAddsFieldsByTypeAndRefusesATypeChange()
		{
			var source = NewSource();
			Ready(source);
			var fields = Processor(source).Schema.Fields;
			Assert.Equal(MetaDataType.LONG_VALUE, fields["pages"].Type);
			Assert.Equal(MetaDataType.DATE_VALUE, fields["escbase_lastupdateutc"].Type);
			Assert.Equal(MetaDataType.STRING_LIST_VALUE, fields["escbasebadocacl"].Type);
			Assert.True(fields["topic"].Search.Searchable);
			// Full-text only: its values go to the body, it makes no field.
			Assert.False(fields.ContainsKey("notes"));
			var error = Assert.Throws<Exception>(() => new Configured(source).SyncMetadata(new[] { Field("pages", "DateTime") }));
			Assert.StartsWith("Invalid Metadata Change. Metadata: pages can not change from LONG_VALUE to DATE_VALUE", error.Message);
		}

		[Fact]
		public void AddUpdateAndDeleteDocumentsWithMetadataAndAcl()
		{
			var target = Ready(NewSource());
			var before = Documents();
			var item = Item("dorberex://sql/k1");
			item.metadata.Add(Meta(SPWMetaData.DataTypeEnum.INTEGER, 12, "pages"));
			item.metadata.Add(Meta(SPWMetaData.DataTypeEnum.DATE, new DateTime(2024, 3, 1, 0, 0, 0, DateTimeKind.Utc), "escbase_lastupdateutc"));
			item.metadata.Add(Meta(SPWMetaData.DataTypeEnum.STRING, new[] { "0S-1-5-21-7", "1S-1-5-21-8" }, "escbasebadocacl"));
			item.metadata.Add(Meta(SPWMetaData.DataTypeEnum.STRING, "kept in the body", "notes"));
			var trace = new StringBuilder();

			var added = target.AddContent(new[] { item }, 1000, ref trace);
			Assert.False(added.errorFlag, added.errorMSG);
			Assert.Equal(Hash("dorberex://sql/k1"), added.pr.Single().remoteID);
			Assert.Equal(before + 1, Documents());
			Assert.False(target.UpdateContent(new[] { Item("dorberex://sql/k1", "second") }, 1000, ref trace).errorFlag);
			Assert.Equal(before + 1, Documents());

			var deleted = target.DeleteContent(new[] { new CrawlItem { id = "k1", remoteid = added.pr.Single().remoteID } }, ref trace);
			Assert.False(deleted.pr.Single().errorFlag);
			Assert.Equal(before, Documents());
		}

		[Fact]
		public void AValueOfAnotherTypeThanItsFieldFailsThatItemOnly()
		{
			var target = Ready(NewSource());
			var wrong = Item("dorberex://sql/w");
			wrong.metadata.Add(Meta(SPWMetaData.DataTypeEnum.STRING, "twelve", "pages"));
			var trace = new StringBuilder();
			var result = target.AddContent(new[] { Item("dorberex://sql/ok"), wrong }, 1000, ref trace);
			Assert.True(result.errorFlag);
			Assert.False(result.pr[0].errorFlag);
			Assert.True(result.pr[1].errorFlag);
			Assert.StartsWith("InvalidRequest Attribute pages", result.pr[1].errorMSG);
			Assert.Equal(result.pr[1].errorMSG, result.errorMSG);
		}

		[Fact]
		public void FlushDeletesTheDataSourceWithItsDocuments()
		{
			var source = NewSource();
			var target = Ready(source);
			var before = Documents();
			var trace = new StringBuilder();
			target.AddContent(new[] { Item("dorberex://sql/f1"), Item("dorberex://sql/f2") }, 1000, ref trace);
			Assert.Equal(before + 2, Documents());
			Assert.Equal(1, target.FlushRemoteContent(ref trace));
			Assert.Equal(before, Documents());
			Assert.False(Processor(source).DataSourceExists());
		}

		[Fact]
		public void UnreachableEndpointFailsEveryItemWithoutThrowing()
		{
			var trace = new StringBuilder();
			var result = new Configured(NewSource(), "http://127.0.0.1:1").AddContent(new[] { Item("dorberex://sql/u") }, 1000, ref trace);
			Assert.True(result.errorFlag);
			Assert.True(result.pr.Single().errorFlag);
		}

		[Fact]
		public void DiagnosticsNameInvalidNamesAndTypeRules()
		{
			var issues = new Configured(NewSource()).MetadataDiagnostics(new[] { Field("bad.name", "Text"), Field("count", "Long", searchable: true), Field("tags", "Integer", multi: true), Field("escbase_x.y", "Date") });
			Assert.Contains(issues, i => i.StartsWith("bad.name metadata property is Invalid Name"));
			Assert.Contains(issues, i => i.Contains("Property: count Type:Long can not be Searchable"));
			Assert.Contains(issues, i => i.Contains("Property: tags Type:Integer can not be Multi-Valued"));
			Assert.DoesNotContain(issues, i => i.Contains("escbase_x.y"));
		}

		[Fact]
		public void DocumentTextKeepsTheFullTextPropertiesWhenCut()
		{
			var logger = DorbeRex.Search.Logging.LogManager.GetLogger(typeof(KendraTargetTests));
			var doc = new KendraDocument { DocumentId = "d", Text = new string('a', 90), FullTextProperties = new string('b', 29) };
			var bytes = KendraUtil.GenerateDocumentBinary(doc, 100, logger).ToArray();
			Assert.Equal(new string('a', 70) + " " + new string('b', 29), Encoding.UTF8.GetString(bytes));
			Assert.Equal("x y", Encoding.UTF8.GetString(KendraUtil.GenerateDocumentBinary(new KendraDocument { Text = "x", FullTextProperties = "y" }, 100, logger).ToArray()));
			Assert.Empty(KendraUtil.GenerateDocumentBinary(new KendraDocument(), 100, logger).ToArray());
		}

		[Fact]
		public void NamesAndValuesAreCheckedAndCut()
		{
			Assert.True(KendraUtil.IsValidName("my_index-1"));
			Assert.False(KendraUtil.IsValidName("-index"));
			Assert.False(KendraUtil.IsValidName("my index"));
			Assert.Equal(2048, KendraUtil.ValidateStringValue(new string('x', 3000)).Length);
			Assert.Equal(10, KendraUtil.ValidateStringValues(Enumerable.Range(0, 12).Select(i => i.ToString()).ToList()).Count);
		}
	}
}
