/*
 * Turns a folder of script files into a ConnectorBase subclass and compiles it in memory.
 * GenerateSource checks the folder with EnsureSubConnector. It then wraps each file named after a
 * known connector method in the matching override signature, and places an optional usings file
 * above the class. Compile passes that source to Scripting.CompileScript and, when no errors come
 * back, creates an instance of the generated class. GetConnectorHashCode lets callers detect
 * changed files without recompiling.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Web;
using System.Linq;
using RallaRen.Scripting;
using Microsoft.CSharp;
using DorbeRex.Search.Service.Interfaces.V4;

namespace RallaRen.ScriptConnector
{
	public static class ScriptConnectorCompiler
	{
		/// <summary>
		/// Keys are script file names without their extension, matched case-insensitively. Values
		/// are the exact override signatures written above each file's body, so a script refers to
		/// its parameters by these names. Example: GETUSERS.cs matches GetUsers and gets a body
		/// with conn, customparams and pageSyncToken in scope.
		/// </summary>
		private readonly static Dictionary<string, string> _functionSignatures = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase){
			{ "Describe",                      "public override DiscoveryInfo Describe()" }
			, { "FullCrawlFirstPage",          "public override FullCrawlFirstPageReturn FullCrawlFirstPage(CrawlRequestDetails crawlRequestDetails, CrawlRequestFilters crawlRequestFilters, CommonRequestParameters commonRequestParameters)"}
			, { "FullCrawlNextPage",           "public override CrawlReturn FullCrawlNextPage(CrawlRequestDetails crawlRequestDetails, CrawlRequestFilters crawlRequestFilters, CommonRequestParameters commonRequestParameters, SyncToken pageSyncToken)"}
			, { "IncrementalCrawlFirstPage",   "public override CrawlReturn IncrementalCrawlFirstPage(CrawlRequestDetails crawlRequestDetails, CrawlRequestFilters crawlRequestFilters, CommonRequestParameters commonRequestParameters, SyncToken deltaSyncToken)"}
			, { "IncrementalCrawlNextPage",    "public override CrawlReturn IncrementalCrawlNextPage(CrawlRequestDetails crawlRequestDetails, CrawlRequestFilters crawlRequestFilters, CommonRequestParameters commonRequestParameters, SyncToken deltaSyncToken)"}
			, { "GetAdditionalChangesFirstPage",   "public override CrawlReturn GetAdditionalChangesFirstPage(CrawlRequestDetails crawlRequestDetails, AdditionalChangesRequestFilters additionalChangesRequestFilters, CommonRequestParameters commonRequestParameters, SyncToken deltaSyncToken)"}
			, { "GetAdditionalChangesNextPage",    "public override CrawlReturn GetAdditionalChangesNextPage(CrawlRequestDetails crawlRequestDetails, AdditionalChangesRequestFilters additionalChangesRequestFilters, CommonRequestParameters commonRequestParameters, SyncToken pageSyncToken)"}
			, { "ItemData",                    "public override ItemReturn ItemData(ItemDataRequestDetails itemDataRequestDetails, CommonRequestParameters commonRequestParameters, CrawlRequestFilters crawlRequestFilters)"}
			, { "GetAvailableDatastores",      "public override DataStoreInfoReturn GetAvailableDatastores(ConnectionInfo conn, Hashtable customparams, string filter1, string filter2, string filter3, string templateService, bool loadTemplates)"}
			, { "GetDatastoreTypes",           "public override DataStoreTypeReturn GetDatastoreTypes(ConnectionInfo conn, Hashtable customparams, DataStoreInfo datastore)"}
			, { "GetUsers",                    "public override SystemIdentityInfoPageReturn GetUsers(ConnectionInfo conn, Hashtable customparams, SyncToken pageSyncToken)"}
			, { "GetGroups",                   "public override SystemIdentityInfoPageReturn GetGroups(ConnectionInfo conn, Hashtable customparams, SyncToken pageSyncToken)"}
			, { "GetGroupsUsers",              "public override StringArrayReturn GetGroupsUsers(ConnectionInfo conn, Hashtable customparams, string groupId)"}
			, { "GetGroupsGroups",             "public override StringArrayReturn GetGroupsGroups(ConnectionInfo conn, Hashtable customparams, string groupId)"}
			, { "SecuritySyncComplete",        "public override ReturnInterface SecuritySyncComplete(ConnectionInfo conn)"}
			, { "CheckSecurity",               "public override SecurityItemReturn CheckSecurity(ConnectionInfo conn, Hashtable customparams, SecurityItem[] items, string adusername, string[] userids)"}
		};

		public static ScriptConnectorCompilerResult Compile(string scriptConnectorName, string scriptConnectorPath)
		{
			var scriptConnectorCompilerResult = new ScriptConnectorCompilerResult();
			scriptConnectorCompilerResult.SriptConnectorSource = GenerateSource(scriptConnectorName, scriptConnectorPath);

			string binDirectoryPath = HttpContext.Current.Server.MapPath("bin");

			// The interfaces assembly is referenced by its full path in the site's bin folder.
			CompilerResults results = Scripting.Scripting.CompileScript(scriptConnectorCompilerResult.SriptConnectorSource,
				new[] { "System.Web.Services.dll", Path.Combine(binDirectoryPath, "DorbeRex.Search.Service.Interfaces.dll") },
				CodeDomProvider.CreateProvider("CSharp"));

			scriptConnectorCompilerResult.Errors = results.Errors;
			// Warnings alone still count as success here.
			if (!(results.Errors?.HasErrors == true))
			{
				// The type name must match what GenerateSource writes: the namespace
				// RallaRen.ScriptConnector.ScriptConnectors plus the sub-connector name as the
				// class name. Example: Foo gives RallaRen.ScriptConnector.ScriptConnectors.Foo.
				// CreateInstance needs a public parameterless constructor, which the generated
				// class has by default.
				var type = results.CompiledAssembly.GetType("RallaRen.ScriptConnector.ScriptConnectors." + scriptConnectorName);
				scriptConnectorCompilerResult.ScriptConnector = (ConnectorBase)Activator.CreateInstance(type!)!;
			}

			return scriptConnectorCompilerResult;
		}

		public static string GenerateSource(string subConnectorName, string subConnectorPath)
		{
			EnsureSubConnector(subConnectorName, subConnectorPath);

			FileInfo[] subConnectorFiles = new DirectoryInfo(subConnectorPath).GetFiles();

			var sb = new StringBuilder();
			sb.AppendLine("using System.Collections;");
			sb.AppendLine("using System.Web.Services;");
			sb.AppendLine("using DorbeRex.Search.Service.Interfaces.V4;");

			// Any file whose base name is usings, in any case and with any extension, is pasted
			// verbatim above the namespace. If several files match, the first one in GetFiles
			// order wins.
			string? usingsFilePath = subConnectorFiles
				.Where(fi => Path.GetFileNameWithoutExtension(fi.Name).ToLower() == "usings")
				.Select(fi => fi.FullName)
				.FirstOrDefault();
			if (usingsFilePath != null)
			{
				string customUsings = File.ReadAllText(usingsFilePath);
				sb.AppendLine($"// Generated from {Path.GetFileName(usingsFilePath)}");
				sb.AppendLine(customUsings);
			}

			sb.AppendLine();
			sb.AppendLine("namespace RallaRen.ScriptConnector.ScriptConnectors");
			sb.AppendLine("{");
			sb.AppendLine();
			// The name becomes the class identifier as it stands, which is why EnsureSubConnector
			// requires a valid identifier.
			sb.AppendLine(" public class " + subConnectorName + " : ConnectorBase");
			sb.AppendLine(" {");

			foreach (var subConnectorFile in subConnectorFiles)
			{
				string functionName = Path.GetFileNameWithoutExtension(subConnectorFile.Name);
				// Files whose base names match no signature, including the usings file, are left
				// out of the class.
				if (_functionSignatures.TryGetValue(functionName, out var functionSignature))
				{
					sb.AppendLine();
					sb.AppendLine($"  // Generated from {subConnectorFile.Name}");
					sb.AppendLine($"  {functionSignature}");
					sb.AppendLine("  {");
					string[] lines = File.ReadAllLines(subConnectorFile.FullName);
					foreach (var line in lines)
					{
						// Each script line is copied unchanged apart from a three-space indent, so
						// the script text forms the method body as written.
						sb.AppendLine($"   {line}");
					}
					sb.AppendLine("  }");
				}
			}

			sb.AppendLine();
			sb.AppendLine(" }");
			sb.AppendLine();
			sb.AppendLine("}");

			return sb.ToString();
		}

		public static int GetConnectorHashCode(string subConnectorName, string subConnectorPath)
		{
			EnsureSubConnector(subConnectorName, subConnectorPath);

			// Generate hash code from sub-connector file names and last write time.
			string subConnectorNameLastWriteTime = string.Join(",", new DirectoryInfo(subConnectorPath).GetFiles().Select(fi => $"{fi.Name}-{fi.LastWriteTime}"));
			// The string lists every file as name-lastwritetime, joined by commas, for example
			// Describe.cs-<time>,usings.txt-<time>. Adding, removing, renaming or touching a file
			// changes the string, and in almost all cases the hash with it.
			return subConnectorNameLastWriteTime.GetHashCode();
		}

		private static void EnsureSubConnector(string subConnectorName, string subConnectorPath)
		{
			// Both paths are made absolute and stripped of trailing separators, so the comparison
			// below sees them in the same form.
			string rootPath = Path.GetFullPath(HttpContext.Current.Server.MapPath("SubConnectors")).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
			string? parentPath = Path.GetDirectoryName(Path.GetFullPath(subConnectorPath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));

			// Accepts only a name that is non-empty and a valid identifier, with a path whose
			// parent is the SubConnectors root itself. Example: Foo mapped to
			// ...\SubConnectors\Foo has the parent ...\SubConnectors and passes. A path one level
			// deeper, or one outside the root, fails.
			if (string.IsNullOrEmpty(subConnectorName)
				|| !CodeGenerator.IsValidLanguageIndependentIdentifier(subConnectorName)
				|| !string.Equals(parentPath, rootPath, StringComparison.OrdinalIgnoreCase))
			{
				throw new ArgumentException("Invalid script connector name.", nameof(subConnectorName));
			}
		}
	}
}
