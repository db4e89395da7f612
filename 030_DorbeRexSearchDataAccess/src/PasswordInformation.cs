/*
 * Splits a ";#"-separated value into a password and an encryption flag, or starts empty for
 * callers to fill.
 */
using System;
using DorbeRex.Search.DataAccess.AuditLogging;

namespace DorbeRex.Search.DataAccess
{
	public class PasswordInformation
	{
		public const string delimiter = ";#";

		public PasswordInformation()
		{
		}

		/// <summary>
		/// Part 0 is the password and part 1 the flag, each trimmed. A value with no delimiter
		/// throws IndexOutOfRangeException. IsEncrypted is not set here and stays false.
		/// </summary>
		public PasswordInformation(string value)
		{
			string[] passwordParts = value.Split(new string[] { delimiter }, StringSplitOptions.None);
			Password = passwordParts[0].Trim();
			EncryptionFlag = passwordParts[1].Trim();
		}

		[SensitiveData]
		public string Password { get; set; }
		public string EncryptionFlag { get; set; }
		public bool IsEncrypted { get; set; }
	}
}
