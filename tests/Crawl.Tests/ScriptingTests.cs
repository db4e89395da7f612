using System;
using System.Collections;
using System.Data;
using DorbeRex.Search.Common;
using DorbeRex.Search.DataAccess;
using RallaRen.Search.Security;
using Xunit;
using static DorbeRex.Search.Common.ScriptingMethods;

namespace Crawl.Tests
{
	/// <summary>
	/// Crawl scripts (VB) compiled into 029's template (defaultscript.txt) by ScriptingMethods and run
	/// on their hosts. Mono compiles VB through the vbnc stand-in that run/vb-compiler-setup.sh
	/// installs (stubs/vbnc, Roslyn's vbc).
	/// </summary>
	public class ScriptingTests
	{
		static ScriptingTests() => Logging.Configure();

		static IScript Compile(string script, ScriptFunction function, ConfigurationItem config = null, Hashtable cache = null, Type directoryType = null) =>
			CompileIScript(script, "", function, cache, config ?? new ConfigurationItem(), null, directoryType);

		[Fact]
		public void FieldScriptReadsTheCurrentRow()
		{
			var table = new DataTable("Items");
			table.Columns.Add("Title");
			table.Rows.Add("quarterly report");
			var data = new DataSet();
			data.Tables.Add(table);
			var script = Compile("Return HOST.GetStringValue(\"Title\").ToUpper()", ScriptFunction.TextField);
			Assert.Equal("QUARTERLY REPORT", script.ProcessField(new ScriptHost { ds = data }));
		}

		[Fact]
		public void DirectorysDefaultUserMappingReturnsTheUser()
		{
			var directory = new NullTargetDirectory();
			var script = Compile(directory.DefaultUserMappingScript, ScriptFunction.User, directoryType: directory.GetType());
			var user = script.ProcessUser(new ScriptNameResolutionHost { systemId = "jdoe" }, directory);
			Assert.Equal(("jdoe", "jdoe"), (user.InternalIdentifier, user.DisplayIdentifier));
		}

		[Fact]
		public void ScriptCompilesForADirectoryTypeOfAnotherAssembly()
		{
			var directory = new TestDirectory();
			var script = Compile(directory.DefaultUserMappingScript, ScriptFunction.User, directoryType: directory.GetType());
			Assert.Equal("jdoe", script.ProcessUser(new ScriptNameResolutionHost { systemId = "jdoe" }, directory).InternalIdentifier);
		}

		[Fact]
		public void ScriptThatDoesNotCompileThrowsNamingTheErrorAndTheLibraries()
		{
			var config = new ConfigurationItem { CommonScriptLibrary = "Function Shout(s As String) As String\nReturn s.ToUpper()\nEnd Function" };
			var error = Assert.Throws<ApplicationException>(() => Compile("Return Shout(Undeclared1)", ScriptFunction.TextField, config));
			Assert.Contains("'Undeclared1' is not declared", error.Message);
			Assert.Contains("Libraries exist", error.Message);
		}

		[Fact]
		public void CacheReturnsTheCompiledScriptForTheSameText()
		{
			var cache = new Hashtable();
			var first = Compile("Return HOST.GetID()", ScriptFunction.TextField, cache: cache);
			Assert.Same(first, Compile("Return HOST.GetID()", ScriptFunction.TextField, cache: cache));
		}
	}

	/// <summary>A directory type outside the assemblies the scripts always reference.</summary>
	public class TestDirectory : NullTargetDirectory { }
}
