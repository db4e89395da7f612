using System;
using System.Linq;
using DorbeRex.Search.DataAccess;
using AuthenticationResult = Microsoft.Identity.Client.AuthenticationResult;
using MsalServiceException = Microsoft.Identity.Client.MsalServiceException;
using RallaRen.Search.Security;
using RallaRen.Search.Security.AzureActiveDirectory;
using RallaRen.Search.Security.Interfaces;
using Xunit;

namespace Security.Tests
{
	/// <summary>
	/// The Azure AD directories (AzureActiveDirectory and MicrosoftSearchDirectory) as
	/// TargetDirectoryFactory builds them from the stored configuration, signing in at the login
	/// stand-in (stubs/AzureLogin, https://localhost:8441) and reading the Graph stand-in
	/// (stubs/GraphApi, https://localhost:8443) that run/azure-blob-connector.sh starts.
	/// </summary>
	public class AzureActiveDirectoryTests
	{
		const string ClientId = "5c2e9a1d-7b3f-4e6a-9c8d-1e2f3a4b5c6d";
		const string Alex = "0a6f1c2e-0002-4000-8000-000000000002", Research = "0b7e2d3f-0001-4000-8000-000000000011", Leads = "0b7e2d3f-0002-4000-8000-000000000012";

		static AzureActiveDirectoryTests() => Logging.Configure();

		static ITargetDirectoryReader Directory(string type = "AzureActiveDirectory", string secret = "directory-reader-secret", string properties = "employeeId")
			=> TargetDirectoryFactory.Create(Logging.Config(type, ClientId, secret, "AzureActiveDirectoryTenant", "contoso.onmicrosoft.com",
				"AuthorityEndpoint", "https://localhost:8441", "GraphEndpoint", "https://localhost:8443", "AzureActiveDirectoryPropertiesToLoad", properties));

		[Fact]
		public void LooksUpUsersByPrincipalNameAndId()
		{
			var directory = Directory();
			var alex = directory.GetUserByDisplayIdentifier("alex@contoso.onmicrosoft.com");
			Assert.Equal(Alex, alex.InternalIdentifier);
			Assert.False(alex.Disabled);
			Assert.Equal("alex@contoso.onmicrosoft.com", directory.GetUserByInternalIdentifier(Alex).DisplayIdentifier);
			Assert.True(directory.GetUserByDisplayIdentifier("megan@contoso.onmicrosoft.com").Disabled);
			Assert.Null(directory.GetUserByDisplayIdentifier("nobody@contoso.onmicrosoft.com"));
		}

		[Fact]
		public void LooksUpGroupsByNameAndId()
		{
			var directory = Directory();
			Assert.Equal(Research, directory.GetGroupByDisplayIdentifier("Research").InternalIdentifier);
			Assert.Equal("Research Leads", directory.GetGroupByInternalIdentifier(Leads).DisplayIdentifier);
			Assert.Null(directory.GetGroupByDisplayIdentifier("O'Brien's team"));
		}

		[Fact]
		public void GroupMembersAreUsersAndGroups()
		{
			var members = Directory().GetGroupMembers(new AADGroup(Research, "Research", false)).ToList();
			Assert.Equal(new[] { "adele@contoso.onmicrosoft.com", "megan@contoso.onmicrosoft.com" }, members.OfType<IUser>().Select(u => u.DisplayIdentifier));
			Assert.Equal(Leads, members.OfType<IGroup>().Single().InternalIdentifier);
		}

		[Fact]
		public void UserGroupsIncludeNestedGroups()
		{
			var directory = Directory();
			Assert.True(directory.SupportsTransitiveUserGroupMemberships);
			Assert.Equal(new[] { Research, Leads }, directory.GetUserGroupMemberships("alex@contoso.onmicrosoft.com").Select(g => g.InternalIdentifier).OrderBy(i => i));
			Assert.Equal(new[] { Research }, directory.GetGroupMemberships(new AADGroup(Leads, "Research Leads", false)).Select(g => g.InternalIdentifier));
		}

		[Fact]
		public void ValidationChecksSignInAndPropertiesToLoad()
		{
			Assert.Equal(TargetDirectoryValidationStatus.Success, Directory().ValidateConfiguration().Status);
			var unknown = Directory(properties: "employeeId, shoeSize").ValidateConfiguration();
			Assert.Equal(TargetDirectoryValidationStatus.Warning, unknown.Status);
			Assert.Contains("shoeSize", unknown.ValidationMessage);
			Assert.Equal(TargetDirectoryValidationStatus.Error, Directory(secret: "wrong").ValidateConfiguration().Status);
		}

		[Fact]
		public void LoadedCacheAnswersWithoutTheGraph()
		{
			var directory = Directory();
			directory.GetUsersAndUpdateCache();
			Assert.True(directory.UserCacheLoaded());
			// A wrong secret cannot sign in, so only the cache, shared by client and tenant, can answer.
			var offline = Directory(secret: "wrong");
			Assert.Equal(Alex, offline.GetUserByAttribute("employeeId", "1002").InternalIdentifier);
			Assert.Throws<MsalServiceException>(() => offline.GetUserByAttribute("employeeId", "9999"));
		}

		[Fact]
		public void MicrosoftSearchDirectoryReadsTheDirectoryAndNamesItsGroups()
		{
			var directory = Directory("MicrosoftSearchDirectory");
			Assert.Equal(Research, directory.GetGroupByDisplayIdentifier("Research").InternalIdentifier);
			var writer = (ITargetDirectoryWriter)directory;
			Assert.Equal("BAICHMSsales2024", writer.BuildDynamicGroupName(7, "Files", "sales-2024", "Sales 2024"));
			Assert.Equal(64, writer.BuildDynamicGroupName(7, "Files", new string('g', 100), "long").Length);
			var stored = ((MSSearchTargetDirectory)directory).GetGroupByInternalIdentifier(new GroupMappingItem { ADSid = "BAICHMSx", AdAccount = "x", IsActive = false });
			Assert.True(stored.Disabled);
		}

		[Fact]
		public void CachedTokenExpiresWithTheToken()
		{
			var cache = new TargetDirectoryMemoryCache("cache-test", "secret", "tenant");
			cache.AddAADAuthResultToCache(new AuthenticationResult("token", false, null, DateTimeOffset.Now.AddSeconds(1), DateTimeOffset.Now.AddSeconds(1), "tenant", null, null, new[] { "scope" }, Guid.Empty));
			Assert.True(cache.AADAuthCacheEntryExists);
			Assert.False(new TargetDirectoryMemoryCache("cache-test", "other secret", "tenant").AADAuthCacheEntryExists);
			System.Threading.Thread.Sleep(1500);
			Assert.False(cache.AADAuthCacheEntryExists);
		}
	}
}
