/*
 * Shared constant values for the toolkit: registry locations and value names, text prefixes,
 * default limits and timeouts, a root-folder hash, and metadata type names.
 */
#nullable enable


namespace DorbeRex.Toolkit.Common
{
	public static class CommonConstants
	{
		public const string PartialPathToGroupMappingPage = "/Pages/GroupManagement.aspx";
		public const string SettingsRegistryPath = @"SOFTWARE\Upland RallaRen\Connectivity Hub";
		/// <summary>
		/// The same registry key as the one above, but under Wow6432Node, which is the 32-bit
		/// registry view on 64-bit Windows.
		/// </summary>
		public const string PowershellSettingsRegistryPath = @"SOFTWARE\Wow6432Node\Upland RallaRen\Connectivity Hub";
		public const string SettingsRegistryTimeoutKey = "ConnectorServiceTimeout";
		public const string UserNativeGroupsSettingsTimeout = "UserNativeGroupsTimeout";
		public const string FailedToProcessPrefix = "Failed to process:";
		public const string ESCBASEPREFIX = "escbase_";
		/// <summary>
		/// Starts with ESCBASEPREFIX, so a check for that prefix also matches this name.
		/// </summary>
		public const string ESCBASECRAWLURLNAME = "escbase_crawlurl";
		public const int DefaultMaxTestSize = 1000000;
		public const string RootFolderUniqueHash = "077848D78FCFF655CEBBD7C47DEE592F";
		public const int DefaultConnectorServiceTimeout = 3000000;
		public const int DefaultConnectorServiceJobsTiemout = 10800000; // 3 hours
		public const string MetadataTypeNumeric = "Numeric";
		public const string MetadataTypeText = "Text";

	}
}
