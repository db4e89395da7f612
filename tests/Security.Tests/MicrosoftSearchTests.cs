using System;
using System.Collections.Generic;
using System.Linq;
using DorbeRex.Search.DataAccess;
using DorbeRex.Toolkit.Common;
using Microsoft.Identity.Client;
using RallaRen.MicrosoftSearch.Common;
using Xunit;

namespace Security.Tests
{
	/// <summary>
	/// 011's connection and schema managers against the external connections of the Graph
	/// stand-in (stubs/GraphApi, https://localhost:8443), with a token from the login stand-in.
	/// </summary>
	public class MicrosoftSearchTests
	{
		const string External = "https://localhost:8443/v1.0/external";

		static MicrosoftSearchTests() => Logging.Configure();

		static readonly Lazy<string> Token = new Lazy<string>(() => ConfidentialClientApplicationBuilder.Create("5c2e9a1d-7b3f-4e6a-9c8d-1e2f3a4b5c6d")
			.WithClientSecret("directory-reader-secret").WithAuthority("https://localhost:8441/contoso.onmicrosoft.com").WithInstanceDiscovery(false).Build()
			.AcquireTokenForClient(new[] { "https://graph.microsoft.com/.default" }).ExecuteAsync().GetAwaiter().GetResult().AccessToken);

		static string NewName() => "ci" + Guid.NewGuid().ToString("N").Substring(0, 12);

		static List<MetadataField> Fields() => new List<MetadataField>
		{
			new MetadataField { Name = "escbase_title", Type = "Text", IsActive = true, IsSearchable = true, IsRetrievable = true,
				TargetSpecificParameters = new MicrosoftSearchSpecificMetadataParameters { SemanticLabel = SemanticLabel.LastModifiedBy } },
			new MetadataField { Name = "doc.tags", Type = "Text", IsMultiValue = true, IsActive = true, IsRefinable = true, IsRetrievable = true },
			new MetadataField { Name = "layout", Type = "Table", IsActive = true, IsRetrievable = true },
			new MetadataField { Name = "old", Type = "Integer", IsActive = false, IsRetrievable = true },
		};

		[Fact]
		public void ConnectionAndSchemaAreEnsuredAndDeleted()
		{
			var name = NewName();
			var manager = new MicrosoftSearchConnectionManager(Token.Value, External);
			var connection = manager.EnsureConnection(name, "CI items", "https://intranet.example.com/items, https://docs.example.com");
			Assert.Equal(new[] { "https://intranet.example.com/items", "https://docs.example.com" }, connection.ActivitySettings.UrlToItemResolvers.Single().UrlMatchInfo.BaseUrls);

			var schemaManager = new MicrosoftSearchSchemaManager(connection, Token.Value, External);
			schemaManager.EnsureSearchSchema(SchemaTranslator.TranslateToSearchSchema(schemaManager.FilterMetadata(Fields()).ToArray()), 30);
			Assert.Equal("ready", manager.EnsureConnection(name, "CI items", null).State);

			Assert.Equal(204, manager.DeleteConnection(name));
			Assert.Equal(404, manager.DeleteConnection(name));
		}

		[Fact]
		public void SchemaFollowsTheServicesNamingAndWaitsNoLongerThanAsked()
		{
			var schemaManager = new MicrosoftSearchSchemaManager(new MicrosoftSearchConnectionManager(Token.Value, External).EnsureConnection(NewName(), null, null), Token.Value, External);
			var fields = schemaManager.FilterMetadata(Fields());
			Assert.Equal(new[] { "escbase_title", "doc.tags" }, fields.Select(f => f.Name));

			var schema = SchemaTranslator.TranslateToSearchSchema(fields.ToArray());
			Assert.Equal(new[] { "escbasetitle", "doctags" }, schema.Properties.Select(p => p.Name));
			Assert.Equal(new[] { "String", "StringCollection" }, schema.Properties.Select(p => p.Type));
			Assert.Equal(new[] { "lastModifiedBy" }, schema.Properties[0].Labels);
			Assert.Throws<TimeoutException>(() => schemaManager.EnsureSearchSchema(schema, 0));

			Assert.Equal("https://x/a?itemid=ab%20c", MicrosoftSearchSchemaManager.AppendItemIdParameter("https://x/a", "ab c"));
			Assert.Equal("https://x/a?b=1&itemid=1", MicrosoftSearchSchemaManager.AppendItemIdParameter("https://x/a?b=1", "1"));
		}
	}
}
