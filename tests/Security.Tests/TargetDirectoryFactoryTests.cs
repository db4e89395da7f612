using System;
using System.IO;
using System.Linq;
using RallaRen.Search.Security;
using RallaRen.Search.Security.Interfaces;
using Xunit;

namespace Security.Tests
{
	/// <summary>
	/// TargetDirectoryFactory's choice of directory from the stored type, the null directory, and
	/// the script directory compiled from a C# file (Data/ListDirectory.cs).
	/// </summary>
	public class TargetDirectoryFactoryTests
	{
		// The script is compiled against System.Data.Common.dll by name, which Mono's compiler finds
		// through the link that run/vb-compiler-setup.sh puts in Mono's 4.5 folder.
		static TargetDirectoryFactoryTests() => Logging.Configure();

		static readonly string Script = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "ListDirectory.cs");

		static ITargetDirectoryReader ScriptDirectory(string path) => TargetDirectoryFactory.Create(Logging.Config("ScriptDirectory", null, null,
			"ScriptFilePath", path, "TargetDirectoryTypeName", "Scripts.ListDirectory", "TargetDirectoryCustomParameters", "Staff:ann,Leads;Leads:bob"));

		[Fact]
		public void UnconfiguredOrUnknownTypeIsRefused()
		{
			foreach (var type in new[] { "NotConfigured", "Nonsense", null })
				Assert.Contains("not configured", Assert.Throws<ApplicationException>(() => TargetDirectoryFactory.Create(Logging.Config(type, null, null))).Message);
		}

		[Fact]
		public void NullDirectoryEchoesUsersAndHasNoGroups()
		{
			var directory = TargetDirectoryFactory.Create(Logging.Config("NullDirectory", null, null));
			Assert.Equal("S-1-5-21-7", directory.GetUserByInternalIdentifier("S-1-5-21-7").DisplayIdentifier);
			Assert.Null(directory.GetGroupByDisplayIdentifier("Staff"));
			Assert.Null(directory.GetUserGroupMemberships("S-1-5-21-7"));
			Assert.Equal(TargetDirectoryValidationStatus.Success, directory.ValidateConfiguration().Status);
		}

		[Fact]
		public void ScriptDirectoryAnswersFromTheCompiledScript()
		{
			var directory = ScriptDirectory(Script);
			Assert.Same(directory, ScriptDirectory(Script));
			Assert.Equal("ann", directory.GetUserByDisplayIdentifier("ann").InternalIdentifier);
			Assert.Null(directory.GetUserByDisplayIdentifier("nobody"));
			var staff = directory.GetGroupByDisplayIdentifier("Staff");
			Assert.Equal(new[] { "ann", "Leads" }, directory.GetGroupMembers(staff).Select(m => m.DisplayIdentifier));
			Assert.Equal(new[] { "Leads" }, directory.GetUserGroupMemberships("bob").Select(g => g.DisplayIdentifier));
			Assert.Equal(TargetDirectoryValidationStatus.Success, directory.ValidateConfiguration().Status);
		}

		[Fact]
		public void ScriptThatDoesNotCompileIsReportedWithItsLine()
		{
			var broken = Path.Combine(Path.GetTempPath(), "BrokenDirectory.cs");
			File.WriteAllText(broken, "namespace Scripts {\n public class ListDirectory { int x = ; }\n}");
			var error = Assert.Throws<ApplicationException>(() => ScriptDirectory(broken));
			Assert.Contains("(line 2)", error.Message);
		}
	}
}
