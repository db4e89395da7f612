using System;
using RallaRen.Search.Security;
using RallaRen.Search.Security.ActiveDirectory;
using RallaRen.Search.Security.Interfaces;
using Xunit;

namespace Security.Tests
{
	/// <summary>
	/// The Active Directory directory (021) as the program builds it from its configuration, against
	/// the Active Directory stand-in that run/ldap-server.sh starts (stubs/Ldap: slapd on
	/// 127.0.0.1:3389, domain corp.example.com, its data.ldif). Mono's System.DirectoryServices binds
	/// and searches, but hands every value back as a string, so the code's (byte[]) and (int) casts of
	/// what it found throw InvalidCastException: one test pins that failure, which only a found
	/// entry reaches; the others take the paths before it.
	/// </summary>
	public class ActiveDirectoryTests
	{
		const string ServiceAccount = "CN=Search Service,OU=Staff,DC=corp,DC=example,DC=com";
		static ActiveDirectoryTests() => Logging.Configure();

		/// <summary>
		/// "UserAccount" binds with the login and password; "ServiceAccount" means the account the
		/// service runs as (integrated authentication), which ignores them.
		/// </summary>
		static ITargetDirectoryReader Directory(string accessMethod = "DomainController", string authentication = "UserAccount", string password = "svc-secret") =>
			TargetDirectoryFactory.Create(Logging.Config("ActiveDirectory", ServiceAccount, password,
				"ActiveDirectoryServer", "127.0.0.1:3389", "ActiveDirectoryRootDomain", "corp.example.com",
				"ActiveDirectoryAccessMethod", accessMethod, "ActiveDirectoryAuthenticationType", authentication));

		[Fact]
		public void UserIsFoundByNameButItsSidCannotBeReadOnMono()
		{
			// Mono: objectSid comes back as a string, so CreateUser's (byte[]) cast throws.
			Assert.Throws<InvalidCastException>(() => Directory().GetUserByDisplayIdentifier("alice"));
		}

		[Fact]
		public void OnlySecurityGroupsAndTheBuiltInGroupsAreFoundByName()
		{
			var directory = Directory();
			Assert.Null(directory.GetGroupByDisplayIdentifier("Newsletter"));
			Assert.Equal("S-1-1-0", directory.GetGroupByDisplayIdentifier(@"nt authority\everyone").InternalIdentifier);
			Assert.Equal("S-1-5-11", directory.GetGroupByDisplayIdentifier(@"NT AUTHORITY\Authenticated Users").InternalIdentifier);
		}

		[Fact]
		public void MembersOfAnUnknownGroupAreNotFound()
		{
			var unknown = new ADGroup("S-1-5-21-1004336348-1177238915-682003330-1299", @"corp.example.com\Nobody", null, false);
			Assert.Contains("was not found", Assert.Throws<ApplicationException>(() => Directory().GetGroupMembers(unknown)).Message);
		}

		[Fact]
		public void GroupsOfAnUnknownUserAreNotFound()
		{
			Assert.Contains("was not found", Assert.Throws<ApplicationException>(() => Directory().GetUserGroupMemberships("nobody")).Message);
		}

		[Fact]
		public void SettingsAreValidated()
		{
			Assert.Equal(TargetDirectoryValidationStatus.Success, Directory().ValidateConfiguration().Status);
			Assert.Throws<ApplicationException>(() => TargetDirectoryFactory.Create(Logging.Config("ActiveDirectory", ServiceAccount, "svc-secret",
				"ActiveDirectoryServer", "", "ActiveDirectoryRootDomain", "corp.example.com", "ActiveDirectoryAccessMethod", "DomainController", "ActiveDirectoryAuthenticationType", "UserAccount")));
			Assert.Throws<ApplicationException>(() => Directory(password: ""));
			Assert.NotNull(TargetDirectoryFactory.Create(Logging.Config("ActiveDirectory", null, null,
				"ActiveDirectoryServer", "127.0.0.1:3389", "ActiveDirectoryRootDomain", "corp.example.com", "ActiveDirectoryAccessMethod", "DomainController", "ActiveDirectoryAuthenticationType", "ServiceAccount")));
		}

		[Fact]
		public void UnknownUserIsNull()
		{
			Assert.Null(Directory().GetUserByDisplayIdentifier("nobody"));
		}

		[Fact]
		public void AccountNameWithTwoDomainsIsRefused()
		{
			var directory = Directory();
			Assert.Throws<ApplicationException>(() => directory.GetUserByDisplayIdentifier("alice@corp.example.com@example.com"));
			Assert.Throws<ApplicationException>(() => directory.GetUserByDisplayIdentifier(@"corp.example.com\staff\alice"));
		}

		[Fact]
		public void WrongPasswordFailsWithLdapExceptionOnMono()
		{
			// Mono: bind errors are Novell LdapExceptions, not the COMException the code catches.
			var error = Assert.ThrowsAny<Exception>(() => Directory(password: "wrong").GetUserByDisplayIdentifier("alice"));
			Assert.Equal(("Novell.Directory.Ldap.LdapException", "Invalid Credentials"), (error.GetType().FullName, error.Message));
		}

		[Fact]
		public void ServiceAccountSettingBindsAnonymouslyOnMono()
		{
			// Mono has no integrated authentication: it binds anonymously, and the directory shows
			// nothing to anonymous binds.
			var error = Assert.ThrowsAny<Exception>(() => Directory(authentication: "ServiceAccount").GetUserByDisplayIdentifier("alice"));
			Assert.Equal(("Novell.Directory.Ldap.LdapException", "No Such Object"), (error.GetType().FullName, error.Message));
		}

		[Fact]
		public void GlobalCatalogSettingQueriesGcPathsWhichMonoRefuses()
		{
			// Mono: only LDAP:// paths are understood ("LdapUrl: URL scheme is not ldap").
			Assert.Throws<UriFormatException>(() => Directory(accessMethod: "GlobalCatalog").GetUserByDisplayIdentifier("alice"));
		}

		[Fact]
		public void FilterValuesAreEncodedSoWildcardsMatchNothing()
		{
			var directory = Directory();
			Assert.Null(directory.GetUserByAttribute("sAMAccountName", "*"));
			Assert.Null(directory.GetUserByDisplayIdentifier("*)(sAMAccountName=alice"));
			Assert.Null(directory.GetGroupByDisplayIdentifier("*"));
			Assert.Throws<ApplicationException>(() => directory.GetUserGroupMemberships("*"));
		}
	}
}
