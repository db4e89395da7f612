using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.Odbc;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using DorbeRex.Search.Business;
using DorbeRex.Search.Common;
using DorbeRex.Search.Common.Processors;
using DorbeRex.Search.Common.Security;
using DorbeRex.Search.DataAccess;
using DorbeRex.Search.DataAccess.DbImpl.Mappers;
using DorbeRex.Search.Service.Interfaces.V4;
using DorbeRex.Toolkit.Common;
using DorbeRex.Toolkit.Common.Crawl;
using RallaRen.Search.Security;
using RallaRen.Search.Security.Interfaces;
using Xunit;

namespace Crawl.Tests
{
	/// <summary>
	/// The SQL crawl source (029 SQLSource) crawling the PostgreSQL database of run/postgres-setup.sh
	/// through its ODBC provider. The program reads the content and connection from the
	/// configuration database (SQL Server, not to be had here) in Init; the tests hand the source
	/// the same items and set what Init sets from them.
	/// </summary>
	public class SqlSourceTests
	{
		static SqlSourceTests() => Logging.Configure();

		const string Odbc = "Driver={PostgreSQL Unicode};Server=127.0.0.1;Port=55432;Database=crawlsource;";
		const string Login = "uid=crawl;pwd=crawl-secret;";

		static SqlConnectionItem Connection() => new SqlConnectionItem
		{
			Id = 7, Title = "Intranet", DataProvider = DbProviderType.ODBC, ConnectionString = Odbc, DatabaseTimeout = "30",
			DBLogin = new LoginInformation { AuthenticationType = AuthenticationMode.AlternateCredentials, UserAccount = "crawl", Password = "crawl-secret" }
		};

		static SqlContentItem Content() => new SqlContentItem
		{
			Id = 3, ConnectionId = 7, MaxPageSize = 2,
			ItemEnumerationSQL = "SELECT id AS \"SPW_ID\", subid AS \"SPW_SUBID\", lastupdate AS \"SPW_LASTUPDATEUTC\" FROM items WHERE lastupdate > @SPW_LASTUPDATEUTC ORDER BY lastupdate, id",
			ItemSQL = "SELECT title AS \"SPW_TITLE\", url AS \"SPW_URL\", author AS \"SPW_AUTHOR\", lastupdate AS \"SPW_LASTUPDATEUTC\", delflag AS \"SPW_DELFLAG\", convert_to(body, 'UTF8') AS doc FROM items WHERE id = @I_SPW_ID AND subid = @S_SPW_SUBID",
			GrantUserAccessSQL = "SELECT principal AS \"SPW_USERID\" FROM grants WHERE item_id = @I_SPW_ID AND NOT is_group",
			GrantGroupAccessSQL = "SELECT principal AS \"SPW_GROUPID\" FROM grants WHERE item_id = @I_SPW_ID AND is_group",
			AdditionalChangesQuery = "SELECT item_id AS \"SPW_ID\", max(changed) AS \"SPW_LASTUPDATEUTC\" FROM grants WHERE changed > @SPW_LASTUPDATEUTC GROUP BY item_id",
			// Each item is a text document kept in the row.
			UnstructuredDataOption = "File (database blob)", ScriptableData = new ScriptableProperty { Column = "[doc]" },
			ItemExtension = new ScriptableProperty { Column = "txt" },
			ItemTitle = new ScriptableProperty { Column = "[SPW_TITLE]" },
			ItemUrl = new ScriptableProperty { Column = "[SPW_URL]" },
			ItemAuthor = new ScriptableProperty { Column = "[SPW_AUTHOR]" }
		};

		/// <summary>Built by the factory from the connection's type, then given what Init reads and sets.</summary>
		static SQLSource Source(SqlContentItem content)
		{
			var source = (SQLSource)new CrawlSourceFactory().Create(Connection());
			source.Content = content;
			source.MaxReturns = content.MaxPageSize;
			source.FormatProcessor = new AdvancedFormatProcessor(Path.GetTempPath(), new ConfigurationItem());
			return source;
		}

		/// <summary>A full crawl page by page, each page from the previous page's sync token.</summary>
		static List<CrawlItemCollection> FullCrawl(SQLSource source)
		{
			var pages = new List<CrawlItemCollection> { source.DoFullCrawl("", "", CancellationToken.None) };
			while (pages.Last().moreExist)
				pages.Add(source.DoFullCrawl("", "", pages.Last().NextSyncToken, CancellationToken.None));
			return pages;
		}

		static void Execute(string sql, params object[] values)
		{
			using (var connection = new OdbcConnection(Odbc + Login))
			using (var command = new OdbcCommand(sql, connection))
			{
				foreach (var value in values)
					command.Parameters.AddWithValue("p" + command.Parameters.Count, value);
				connection.Open();
				command.ExecuteNonQuery();
			}
		}

		[Fact]
		public void FullCrawlListsEveryRowInPagesOfThePageSize()
		{
			var pages = FullCrawl(Source(Content()));

			Assert.Equal(new[] { 2, 2, 1 }, pages.Select(page => page.Count));
			var items = pages.SelectMany(page => page.Cast<CrawlItem>()).OrderBy(item => item.id).ToList();
			Assert.Equal(new[] { "1:a", "2:b", "3:c", "4:d", "5:e" }, items.Select(item => item.id + ":" + item.subid));
			Assert.Equal(new DateTime(2024, 1, 1, 10, 0, 0, DateTimeKind.Utc), items[0].LastUpdateDate);
		}

		[Fact]
		public void IncrementalCrawlReturnsOnlyRowsChangedAfterTheToken()
		{
			var source = Source(Content());
			var token = FullCrawl(source).Last().NextSyncToken;
			// Whole seconds apart, so that a full crawl after this one still pages by two.
			var changedAt = DateTime.UtcNow.AddSeconds(1).RoundDateToSecond();
			Execute("UPDATE items SET lastupdate = ? WHERE id = 2", changedAt);
			Execute("UPDATE items SET lastupdate = ?, delflag = 'Y' WHERE id = 4", changedAt.AddSeconds(1));
			Execute("INSERT INTO grants (item_id, principal, is_group, changed) VALUES (3, 'dave', false, ?)", changedAt);

			var changed = source.DoIncrementalCrawl("", "", token, true, CancellationToken.None);
			Assert.Equal(new[] { "2", "4" }, changed.Cast<CrawlItem>().Select(item => item.id).OrderBy(id => id));
			Assert.True(source.GetItem("4", "d", "", "", "txt", true, false, FetchTypeFlags.None, "", false, false, out _, out _).Delete);

			// The change query reports items whose permissions changed.
			var securityOnly = false;
			Assert.Equal(new[] { "3" }, source.DoCrawlChanges("", "", token, ref securityOnly, true, CancellationToken.None).Cast<CrawlItem>().Select(item => item.id));
		}

		[Fact]
		public void ItemDataCarriesTheRowsMetadataAndPermissions()
		{
			var source = new InitializedSource(Connection(), Content());
			ItemProcessingContext.Reset(); // as the crawl does before each item
			var item = source.GetItem("1", "a", "", "", "txt", false, false, FetchTypeFlags.None, "", false, false, out _, out _);

			Assert.False(item.Delete);
			Assert.Equal("Quarterly report", item.Title);
			Assert.Equal("http://intranet/docs/1", item.Url);
			Assert.Equal(new[] { "alice" }, item.Author);
			Assert.Equal(new DateTime(2024, 1, 1, 10, 0, 0, DateTimeKind.Utc), item.LastModifiedDate);
			Assert.Equal("Sales rose in the third quarter.", Encoding.UTF8.GetString((byte[])item.Content));

			var permissions = source.Permissions("1", "a");
			Assert.Equal(new[] { "alice", "bob" }, permissions.Where(p => p.IdentityType == IdentityType.User).Select(p => p.IdentityId).OrderBy(id => id));
			Assert.Equal(new[] { "sales" }, permissions.Where(p => p.IdentityType == IdentityType.Group).Select(p => p.IdentityId));
		}

		[Fact]
		public void LegacyBracePlaceholdersAreFilledIn()
		{
			var content = Content();
			content.ItemTitle = new ScriptableProperty { Column = "{$SPW_TITLE}" };
			var source = new InitializedSource(Connection(), content);
			ItemProcessingContext.Reset();
			Assert.Equal("Quarterly report", source.GetItem("1", "a", "", "", "txt", false, false, FetchTypeFlags.None, "", false, false, out _, out _).Title);
		}

		[Fact]
		public void ABadQuerySurfacesAsSqlFailedException()
		{
			var content = Content();
			content.ItemEnumerationSQL = content.ItemEnumerationSQL.Replace("FROM items", "FROM no_such_table");
			var error = Assert.Throws<SQLFailedException>(() => Source(content).DoFullCrawl("", "", CancellationToken.None));
			Assert.Contains("Item Enumeration", error.Message);
			Assert.Contains("no_such_table", error.InnerException.Message);
		}

		[Fact]
		public void RawPermissionsOfTheHighestLevelAreKept()
		{
			var source = new SecuredSource(Connection(), Content());
			var item = new CrawlItemData { InternalId = new CrawlItemId("1", "a", "", ""), IsPublic = true };
			var raw = new Hashtable();
			var permissions = new ItemPermissions { GrantGroupsPermissions = new[] { new Permission { IdentityId = "!!@10@!!sales", IdentityType = IdentityType.Group } } };
			source.ProcessSecurity(item, new DataSet(), raw, new Hashtable(), permissions, "escbasebadocacl", "escbaseacl1", "escbase_itemaclhr", out _, out _);
			Assert.Equal(10, ((SecurityLevelIdentityInfoCollection[])raw["rawitemaclgranted"]).Single().Level);
		}

		[Fact]
		public void AnAclScriptThatFailsFailsTheItem()
		{
			var content = Content();
			content.SecurityAclScript = "HOST.SetIsPublic(False)\nThrow New ApplicationException(\"The owner column is empty\")";
			var source = new SecuredSource(Connection(), content);
			var item = new CrawlItemData { InternalId = new CrawlItemId("1", "a", "", ""), IsPublic = true };
			var error = Assert.Throws<VBNetScriptingException>(() => source.ProcessSecurity(item, new DataSet(), new Hashtable(), new Hashtable(), new ItemPermissions(), "escbasebadocacl", "escbaseacl1", "escbase_itemaclhr", out _, out _));
			Assert.Contains("failed with: The owner column is empty", error.Message);
		}

		/// <summary>
		/// The source as Init leaves it for item data: Init also builds the metadata processor over the
		/// content's stored metadata definitions (none here). The ACL is left out (limited mode): resolving
		/// it needs the configuration database (content owner, security map, security connection), so
		/// the permissions are read through the source's own security queries instead.
		/// </summary>
		class InitializedSource : SQLSource
		{
			public InitializedSource(SqlConnectionItem connection, SqlContentItem content) : base(connection)
			{
				Content = content;
				configItem = new ConfigurationItem();
				FormatProcessor = new AdvancedFormatProcessor(Path.GetTempPath(), configItem);
				_metadataProcessor = new MetadataProcessor(FormatProcessor, connection, content, new ContentMetadataItem[0]);
				limitedMode = true;
			}

			/// <summary>The permissions the content's security queries give for one item.</summary>
			public List<Permission> Permissions(string id, string subid)
			{
				var permissions = new List<Permission>();
				FileContent file = null;
				string fileName = null;
				var fileIsTemp = false;
				FillItemDS(id, subid, "", "", "", new System.Data.DataSet(), ref fileIsTemp, false, false, FetchTypeFlags.None, true, ref file, ref fileName, permissions);
				return permissions;
			}
		}

		/// <summary>The source with the ACL resolved, as Init sets it up, over a security map that knows no one yet.</summary>
		class SecuredSource : InitializedSource
		{
			public SecuredSource(SqlConnectionItem connection, SqlContentItem content) : base(connection, content)
			{
				SecurityConnectionItem = connection;
				SecurityMap = new EmptySecurityMap();
				TargetDirectory = new NullTargetDirectory();
			}
		}

		class EmptySecurityMap : ISecurityMap
		{
			public ConcurrentDictionary<string, UserMappingItem> Users { get; } = new ConcurrentDictionary<string, UserMappingItem>();
			public ConcurrentDictionary<string, GroupMappingItem> Groups { get; } = new ConcurrentDictionary<string, GroupMappingItem>();
			public ConcurrentDictionary<string, HashSet<IGroupMember>> GroupGroups { get; } = new ConcurrentDictionary<string, HashSet<IGroupMember>>();
			public ConcurrentDictionary<string, HashSet<IGroupMember>> GroupUsers { get; } = new ConcurrentDictionary<string, HashSet<IGroupMember>>();
			public void UpdateSecurityDataChanges() { }
			public SecurityDefinition ResolveUser(string sourceId) => throw new NotSupportedException();
			public SecurityDefinition ResolveGroup(string sourceId, bool trackLevels, int level) => throw new NotSupportedException();
			public void UpdateUsers(IEnumerable<UserMappingItem> mappingItems, bool initialSecuritySync = false) => throw new NotSupportedException();
			public void UpdateGroups(IEnumerable<GroupMappingItem> mappingItems, bool initialSecuritySync = false) => throw new NotSupportedException();
			public void UpdateGroupUsers(IEnumerable<IGroupMember> mappingItems, bool initialSecuritySync = false) => throw new NotSupportedException();
			public void UpdateGroupGroups(IEnumerable<IGroupMember> mappingItems, bool initialSecuritySync = false) => throw new NotSupportedException();
			public GroupMappingItem CreateNewGroup() => throw new NotSupportedException();
			public UserMappingItem CreateNewUser() => throw new NotSupportedException();
			public void SecuritySyncStarted() => throw new NotSupportedException();
			public void SecuritySyncCompleted() => throw new NotSupportedException();
			public void LoadMapData(SECURITY_MAP_USAGE securityMapUsage) => throw new NotSupportedException();
			public GroupMappingItem GetGroupMapping(IGroup group, int level) => throw new NotSupportedException();
			public void FlushCache() => throw new NotSupportedException();
		}
	}
}
