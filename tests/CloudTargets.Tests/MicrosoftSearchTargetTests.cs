using System;
using System.Linq;
using System.Net.Http;
using System.Text;
using DorbeRex.Search.Common;
using DorbeRex.Search.DataAccess;
using DorbeRex.Toolkit.Common;
using DorbeRex.Toolkit.Common.Crawl;
using Moq;
using Newtonsoft.Json.Linq;
using RallaRen.MicrosoftSearch.ConnectorsExtension;
using Targets.Tests;
using Xunit;
using static CloudTargets.Tests.AzureTargetTests;

namespace CloudTargets.Tests
{
	/// <summary>
	/// The Microsoft Search target (012 on 011) created by DestinationFactory from its handler, signing
	/// in at the login stand-in (stubs/AzureLogin, https://localhost:8441) and keeping its external
	/// connection, schema and items in the Graph stand-in (stubs/GraphApi, https://localhost:8443),
	/// whose directory also gives it the items' owner (the configuration's content owner, read through
	/// an AzureActiveDirectory target directory). Every test works in a connection of its own.
	/// </summary>
	public class MicrosoftSearchTargetTests
	{
		const string Handler = "RallaRen.MicrosoftSearch.ConnectorsExtension.MicrosoftSearchTarget, RallaRen.MicrosoftSearch.ConnectorsExtension, Version=1.0.0.0, Culture=neutral, PublicKeyToken=null";
		const string ClientId = "5c2e9a1d-7b3f-4e6a-9c8d-1e2f3a4b5c6d", Tenant = "contoso.onmicrosoft.com", Graph = "https://localhost:8443";
		const string Alex = "0a6f1c2e-0002-4000-8000-000000000002", Research = "0b7e2d3f-0001-4000-8000-000000000011";
		static readonly HttpClient Http = new HttpClient();

		static MicrosoftSearchTargetTests() => Logging.Configure();

		static string NewConnection() => "docs" + Guid.NewGuid().ToString("N").Substring(0, 8);

		static MicrosoftSearchTarget Create(string connection, params ContentMetadataItem[] metadata)
		{
			var destination = Dal.Destination(31, Handler, ("TextParam1", Tenant), ("TextParam2", "https://localhost:8441"), ("TextParam3", Graph), ("TextParam4", "10"));
			destination.TargetSystemAuthData = new LoginInformation { UserAccount = ClientId, Password = PasswordEncryption.Encrypt("directory-reader-secret") };
			var dal = Dal.For(destination, metadata.Length > 0 ? metadata : new[] { Metadata("escbase_title", false), Metadata("escbase_author", false), Metadata("escbase_url", false), Metadata("escbase_summary", true) });
			// The configuration's target directory, which the constructor asks for the content owner.
			var directory = new TargetDirectorySettings { Type = "AzureActiveDirectory", Login = ClientId, Password = PasswordEncryption.Encrypt("directory-reader-secret"), ContentOwner = "alex@contoso.onmicrosoft.com" };
			foreach (var (key, value) in new[] { ("AzureActiveDirectoryTenant", Tenant), ("AuthorityEndpoint", "https://localhost:8441"), ("GraphEndpoint", Graph), ("AzureActiveDirectoryPropertiesToLoad", "employeeId") })
				directory.AdditionalSettings[key] = value;
			var configuration = new Mock<IConfigurationService>();
			configuration.Setup(s => s.Get()).Returns(new ConfigurationItem { TargetDirectory = directory });
			Mock.Get(dal).Setup(d => d.GetConfigurationService()).Returns(configuration.Object);
			var connections = new Mock<IConnectionService<ConnectionItem>>();
			connections.Setup(s => s.Get(It.IsAny<int>())).Returns(new ConnectionItem { Id = 33, Title = "Files" });
			Mock.Get(dal).Setup(d => d.GetConnectionService()).Returns(connections.Object);
			var content = new ContentItem { Id = 32, Title = "Docs", TargetIndex = connection, DestinationId = 31, ConnectionId = 33, TargetSpecificParameters = new MicrosoftSearchSpecificContentParameters { Description = "Docs", UrlToItemResolvers = "https://files.example.com" } };
			return (MicrosoftSearchTarget)new DestinationFactory().Create(Handler, content, dal);
		}

		static MetadataField Field(string name, string type, bool multi = false)
			=> new MetadataField { Name = name, Type = type, IsActive = true, IsRetrievable = true, IsSearchable = type == "Text", IsMultiValue = multi };

		static MicrosoftSearchTarget Ready(string connection)
		{
			var target = Create(connection);
			target.SyncMetadata(new[] { Field("escbase_title", "Text"), Field("escbase_author", "Text", multi: true), Field("escbase_url", "Text") });
			return target;
		}

		static JObject Get(MicrosoftSearchTarget target, string path)
		{
			var request = new HttpRequestMessage(HttpMethod.Get, Graph + "/v1.0/external/connections/" + path);
			request.Headers.Add("Authorization", "Bearer " + target._authClient.GetAccessToken().AccessToken);
			var response = Http.SendAsync(request).Result;
			return response.IsSuccessStatusCode ? JObject.Parse(response.Content.ReadAsStringAsync().Result) : null;
		}

		static CrawlItemData Secured(string url)
		{
			var item = Item(url);
			item.metadata.Add(Meta(SPWMetaData.DataTypeEnum.SPWMDataString, new[] { "Ann", "Bob" }, "escbase_author"));
			item.metadata.Add(Meta(SPWMetaData.DataTypeEnum.STRING, url, "escbase_url"));
			item.metadata.Add(Meta(SPWMetaData.DataTypeEnum.STRING, "quarterly figures", "escbase_summary"));
			item.Acl.Add(new SystemIdentityInfo { SID = Research, Name = "Research", IsGroup = true, IsAllowed = true });
			item.Acl.Add(new SystemIdentityInfo { SID = "BAICHMS_1", Name = "Own group", IsGroup = true, IsAllowed = false });
			item.Acl.Add(new SystemIdentityInfo { SID = "", Name = "No SID" });
			return item;
		}

		[Fact]
		public void WithoutSettingsDescribesItsSettings()
		{
			var info = new DestinationFactory().Create(Handler).GetDiscoveryInfo();
			Assert.Equal(new[] { "TextParam1", "TextParam2", "TextParam3", "TextParam4" }, info.StringParameters.Select(p => p.Id));
			Assert.Equal(new[] { true, false, false, false }, info.StringParameters.Select(p => p.Required));
		}

		[Fact]
		public void SyncMetadataCreatesTheConnectionAndRegistersItsSchema()
		{
			var name = NewConnection();
			var target = Ready(name);
			var connection = Get(target, name);
			Assert.Equal("ready", (string)connection["state"]);
			Assert.Equal("https://files.example.com", (string)connection["activitySettings"]["urlToItemResolvers"][0]["urlMatchInfo"]["baseUrls"][0]);
			var properties = Get(target, name + "/schema")["properties"].ToDictionary(p => (string)p["name"], p => (string)p["type"]);
			Assert.Equal("String", properties["escbasetitle"]);
			Assert.Equal("StringCollection", properties["escbaseauthor"]);
		}

		[Fact]
		public void AddStoresPropertiesContentAndAclWithTheOwner()
		{
			var name = NewConnection();
			var target = Ready(name);
			var trace = new StringBuilder();
			var result = target.AddContent(new[] { Secured("https://files.example.com/q1") }, 1000, ref trace).pr.Single();
			Assert.False(result.errorFlag, result.errorMSG);
			Assert.Equal(Hash("https://files.example.com/q1"), result.remoteID);

			var item = Get(target, name + "/items/" + result.remoteID);
			Assert.Equal("Q1 report", (string)item["properties"]["escbasetitle"]);
			// The multi-valued property's type annotation, whichever name its data type has.
			Assert.Equal("Collection(String)", (string)item["properties"]["escbaseauthor@odata.type"]);
			Assert.Equal("https://files.example.com/q1?itemid=" + Uri.EscapeDataString(result.remoteID), (string)item["properties"]["escbaseurl"]);
			// Full-text-only metadata goes into the content with the item's text, not into a property.
			Assert.Equal("quarterly figures\r\nbody of https://files.example.com/q1\r\n", ((string)item["content"]["value"]).Replace(Environment.NewLine, "\r\n"));
			Assert.Null(item["properties"]["escbasesummary"]);
			Assert.Equal(new[] { "grant group " + Research, "deny externalGroup BAICHMS_1", "grant user " + Alex },
				item["acl"].Select(a => $"{a["accessType"]} {a["type"]} {a["value"]}"));
		}

		[Fact]
		public void PublicItemIsGrantedToEveryoneInTheTenantAndAnUpdateReplacesIt()
		{
			var name = NewConnection();
			var target = Ready(name);
			var trace = new StringBuilder();
			var item = Item("https://files.example.com/p");
			item.IsPublic = true;
			var id = target.AddContent(new[] { item }, 1000, ref trace).pr.Single().remoteID;
			Assert.Equal("grant everyone " + Tenant, Get(target, name + "/items/" + id)["acl"].Select(a => $"{a["accessType"]} {a["type"]} {a["value"]}").Single());
			var second = Item("https://files.example.com/p", "second");
			second.IsPublic = true;
			Assert.False(target.UpdateContent(new[] { second }, 1000, ref trace).errorFlag);
			Assert.Equal("second", (string)Get(target, name + "/items/" + id)["properties"]["escbasetitle"]);
		}

		[Fact]
		public void DeleteRemovesTheItemAndAMissingItemIsReportedAsGone()
		{
			var name = NewConnection();
			var target = Ready(name);
			var trace = new StringBuilder();
			var id = target.AddContent(new[] { Secured("https://files.example.com/d") }, 1000, ref trace).pr.Single().remoteID;
			var deleted = target.DeleteContent(new[] { new CrawlItem { id = "d", remoteid = id } }, ref trace).pr.Single();
			Assert.False(deleted.errorFlag);
			Assert.Null(Get(target, name + "/items/" + id));
			var again = target.DeleteContent(new[] { new CrawlItem { id = "d", remoteid = id } }, ref trace).pr.Single();
			Assert.True(again.noExists);
			Assert.False(again.errorFlag);
		}

		[Fact]
		public void FlushDeletesTheConnection()
		{
			var name = NewConnection();
			var target = Ready(name);
			var trace = new StringBuilder();
			Assert.Equal(204, target.FlushRemoteContent(ref trace));
			Assert.Null(Get(target, name));
		}

		[Fact]
		public void APropertyTheSchemaLacksFailsTheItemWithTheServiceError()
		{
			var name = NewConnection();
			var target = Create(name, Metadata("escbase_title", false), Metadata("escbase_size", false));
			target.SyncMetadata(new[] { Field("escbase_title", "Text") });
			var item = Item("https://files.example.com/s");
			item.IsPublic = true;
			item.metadata.Add(Meta(SPWMetaData.DataTypeEnum.INTEGER, 42, "escbase_size"));
			var trace = new StringBuilder();
			var result = target.AddContent(new[] { item }, 1000, ref trace);
			Assert.True(result.errorFlag);
			Assert.Equal("Code: InvalidRequest. Message: Property 'escbasesize' is not defined in the schema.", result.pr.Single().errorMSG);
		}

		[Fact]
		public void DiagnosticsCheckLabelsNamesAndRefiners()
		{
			var target = Create(NewConnection());
			MetadataField Labelled(string name, string type, SemanticLabel label) { var f = Field(name, type); f.TargetSpecificParameters = new MicrosoftSearchSpecificMetadataParameters { SemanticLabel = label }; return f; }
			var refiner = Field("kind", "Text");
			refiner.IsRefinable = true;
			refiner.IsSearchable = false;
			var issues = target.MetadataDiagnostics(new[] { Labelled("escbase_title", "Text", SemanticLabel.Title), Labelled("headline", "Text", SemanticLabel.Title), Labelled("modified", "Integer", SemanticLabel.LastModifiedDateTime), Field(new string('x', 33), "Text"), refiner });
			Assert.Contains("Semantic label 'Title' is assigned to more than one properties (escbase_title, headline).", issues);
			Assert.Contains("The label 'LastModifiedDateTime' with type 'DateTime' is assigned to property 'modified' with type 'Integer'. The types do not match.", issues);
			Assert.Contains(issues, i => i.EndsWith("fields that exceed the maximum name length of 32"));
			Assert.Contains(issues, i => i.EndsWith("Refinable property must also be marked as retrievable and searchable."));

			var info = target.GetDiagnosticInformation(new[] { new ContentMetadataItem { Title = "headline", TargetSpecificParameters = new MicrosoftSearchSpecificMetadataParameters { SemanticLabel = SemanticLabel.Title } } });
			Assert.Contains(" Title: escbase_title", info);
			Assert.Contains(" Title: headline", info);
			Assert.Contains(" Url: escbase_url", info);
		}
	}
}
