using System.Linq;
using System.Net.Http;
using RallaRen.Search.Security;
using RallaRen.Search.Security.Interfaces;
using RallaRen.Search.Security.OktaDirectory;
using Xunit;

namespace Security.Tests
{
	/// <summary>
	/// The Okta directory (021) as the program builds it from its configuration, against the Okta
	/// stand-in that run/okta-server.sh starts (stubs/Okta, its data.json; pages of two). The Okta
	/// cache is static, so the tests stay in this one class and the cache test empties it again.
	/// </summary>
	public class OktaDirectoryTests
	{
		const string Token = "00oktaLocalApiToken0000000000000000000000";
		static OktaDirectoryTests() => Logging.Configure();
		static ITargetDirectoryReader Directory(string token = Token) =>
			TargetDirectoryFactory.Create(Logging.Config("OktaDirectory", null, token, "OktaDirectoryDomain", "http://127.0.0.1:8445"));

		[Fact]
		public void UserIsFoundByLoginAndById()
		{
			var directory = Directory();
			var alice = directory.GetUserByDisplayIdentifier("alice@example.com");
			Assert.Equal(("00u1alice00000000001", false), (alice.InternalIdentifier, alice.Disabled));
			var carol = directory.GetUserByInternalIdentifier("00u3carol00000000003");
			Assert.Equal(("carol@example.com", true), (carol.DisplayIdentifier, carol.Disabled));
		}

		[Fact]
		public void GroupIsFoundByNameAndById()
		{
			var directory = Directory();
			Assert.Equal("00g2sales00000000002", directory.GetGroupByDisplayIdentifier("Sales").InternalIdentifier);
			Assert.Equal("Sales-East", directory.GetGroupByInternalIdentifier("00g3saleseast0000003").DisplayIdentifier);
		}

		[Fact]
		public void GroupMembersAreItsUsers()
		{
			var directory = Directory();
			var members = directory.GetGroupMembers(directory.GetGroupByInternalIdentifier("00g2sales00000000002"));
			Assert.Equal(new[] { "alice@example.com", "bob@example.com" }, members.Select(m => m.DisplayIdentifier));
		}

		[Fact]
		public void GroupMembersFollowTheNextLinkAcrossPages()
		{
			var directory = Directory();
			var members = directory.GetGroupMembers(directory.GetGroupByInternalIdentifier("00g1everyone00000001"));
			Assert.Equal(new[] { "alice@example.com", "bob@example.com", "carol@example.com" }, members.Select(m => m.DisplayIdentifier));
		}

		[Fact]
		public void GroupNameThatOnlyStartsAnotherGroupsNameFindsNoGroup()
		{
			Assert.Null(Directory().GetGroupByDisplayIdentifier("Sale"));
		}

		[Fact]
		public void UserGroupsFollowTheNextLinkAcrossPages()
		{
			var groups = Directory().GetUserGroupMemberships("00u1alice00000000001");
			Assert.Equal(new[] { "Everyone", "Sales", "Sales-East", "Engineering" }, groups.Select(g => g.DisplayIdentifier));
		}

		[Fact]
		public void ValidateConfigurationSucceeds()
		{
			Assert.Equal(TargetDirectoryValidationStatus.Success, Directory().ValidateConfiguration().Status);
		}

		[Fact]
		public void CacheAnswersADirectoryWhoseTokenIsRefused()
		{
			var directory = Directory();
			directory.GetUsersAndUpdateCache();
			directory.GetGroupsAndUpdateCache();
			try
			{
				var refused = Directory("wrong-token");
				Assert.Equal("00u2bob0000000000002", refused.GetUserByDisplayIdentifier("bob@example.com").InternalIdentifier);
				Assert.Equal("00g2sales00000000002", refused.GetGroupByDisplayIdentifier("Sales").InternalIdentifier);
			}
			finally
			{
				new OktaTargetDirectoryMemoryCache().RemoveUsersCache();
				new OktaTargetDirectoryMemoryCache().RemoveGroupsCache();
			}
		}

		[Fact]
		public void UnknownUserGivesNull()
		{
			Assert.Null(Directory().GetUserByDisplayIdentifier("nobody@example.com"));
		}

		[Fact]
		public void WrongTokenIsRefused()
		{
			Assert.Throws<HttpRequestException>(() => Directory("wrong-token").GetUserByDisplayIdentifier("alice@example.com"));
		}
	}
}
