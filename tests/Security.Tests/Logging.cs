using DorbeRex.Search.DataAccess;

/// <summary>
/// Config builds a stored configuration as the configuration service hands it to
/// TargetDirectoryFactory.
/// </summary>
static partial class Logging
{
	/// <summary>
	/// A configuration whose target directory has the type, login, password (stored encrypted)
	/// and settings given as name/value pairs.
	/// </summary>
	public static ConfigurationItem Config(string type, string login, string password, params string[] settings)
	{
		var directory = new TargetDirectorySettings { Type = type, Login = login, Password = PasswordEncryption.Encrypt(password) };
		for (int i = 0; i + 1 < settings.Length; i += 2)
			directory.AdditionalSettings[settings[i]] = settings[i + 1];
		return new ConfigurationItem { TargetDirectory = directory };
	}
}
