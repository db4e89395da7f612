/*
 * Turns a ";#"-separated text value into authentication type, account, password and encryption
 * flag, or starts empty for callers to fill. The password is marked with the attributes declared
 * here.
 */
using System;
using DorbeRex.Search.DataAccess.AuditLogging;
using DorbeRex.Search.DataAccess.BackupAndRestore;

namespace DorbeRex.Search.DataAccess
{
	public class LoginInformation
	{
		private const string delimiter = ";#";

		public LoginInformation()
		{
		}

		/// <summary>
		/// Parts are read by position: 0 is the AuthenticationMode name, 1 the account, 2 the
		/// password and 3 the flag, each trimmed. With fewer than four parts this throws
		/// IndexOutOfRangeException, and any extra parts are ignored.
		/// </summary>
		public LoginInformation(string value)
		{
			string[] loginParts = value.Split(new string[] { delimiter }, StringSplitOptions.None);
			AuthenticationType = EnumHelper.Parse<AuthenticationMode>(loginParts[0].Trim());
			UserAccount = loginParts[1].Trim();
			Password = loginParts[2].Trim();
			EncryptionFlag = loginParts[3].Trim();
		}

		public string EncryptionFlag { get; set; }
		public string UserAccount { get; set; }

		[DoNotBackup]
		[SensitiveData]
		public string Password { get; set; }

		public AuthenticationMode AuthenticationType { get; set; }
	}
}
