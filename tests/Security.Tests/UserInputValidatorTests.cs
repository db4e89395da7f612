using System;
using RallaRen.Search.Security;
using Xunit;

namespace Security.Tests
{
	/// <summary>
	/// The checks 021 runs on configured values before they reach an LDAP path or filter.
	/// </summary>
	public class UserInputValidatorTests
	{
		[Fact]
		public void HostsAreAcceptedWithAValidPortOnly()
		{
			UserInputValidator.ValidateHostName("dc1.corp.example.com");
			UserInputValidator.ValidateHostName("127.0.0.1:3389");
			Assert.Equal("dc1", UserInputValidator.ValidateAndRemovePortFromHost("dc1:389"));
			Assert.Throws<ApplicationException>(() => UserInputValidator.ValidateHostName("dc1:0389"));
			Assert.Throws<ApplicationException>(() => UserInputValidator.ValidateHostName("dc1:70000"));
			Assert.Throws<ApplicationException>(() => UserInputValidator.ValidateHostName("dc1:99999999999"));
			Assert.Throws<ApplicationException>(() => UserInputValidator.ValidateHostName("dc1/DC=corp"));
			Assert.Throws<ApplicationException>(() => UserInputValidator.ValidateHostName(":389"));
		}

		[Fact]
		public void OnlyLdapLdapsAndGcProtocolsAreAccepted()
		{
			UserInputValidator.ValidateProtocol("LDAP");
			UserInputValidator.ValidateProtocol("ldaps");
			UserInputValidator.ValidateProtocol("GC");
			Assert.Throws<ApplicationException>(() => UserInputValidator.ValidateProtocol("HTTP"));
			Assert.Throws<ApplicationException>(() => UserInputValidator.ValidateProtocol("LDAP:"));
		}

		[Fact]
		public void AttributeNamesAreLettersDigitsAndDashesOnly()
		{
			UserInputValidator.ValidateLdapAttributeName("sAMAccountName");
			UserInputValidator.ValidateLdapAttributeName("msDS-User-Account-Control-Computed");
			Assert.Throws<ApplicationException>(() => UserInputValidator.ValidateLdapAttributeName(""));
			Assert.Throws<ApplicationException>(() => UserInputValidator.ValidateLdapAttributeName("cn)(objectClass=*"));
		}
	}
}
