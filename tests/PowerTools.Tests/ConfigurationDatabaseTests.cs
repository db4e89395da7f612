using System.Collections.Generic;
using System.Linq;
using Microsoft.Data.SqlClient;
using RallaRen.PowerTools;
using Xunit;
using Xunit.Abstractions;

// On Mono, the first use of System.Web's WebConfigurationManager (034's proxies read their API
// logging switch through it) swaps the process's configuration system, after which a process that
// is no ASP.NET site sees no App.config appSettings. So the classes run by name, and the class that
// reads the configuration database setting comes first.
[assembly: TestCollectionOrderer("PowerTools.Tests.ByName", "PowerTools.Tests")]

namespace PowerTools.Tests
{
	public class ByName : ITestCollectionOrderer
	{
		public IEnumerable<ITestCollection> OrderTestCollections(IEnumerable<ITestCollection> collections) => collections.OrderBy(c => c.DisplayName);
	}

	public class ConfigurationDatabaseTests
	{
		static ConfigurationDatabaseTests() => Logging.Configure();

		/// <summary>The settings pages read the configuration database of App.config (127.0.0.1), where no SQL Server answers.</summary>
		[Fact]
		public void ConnectionSettingsWithoutAConfigurationDatabaseFailWithSqlException()
		{
			Assert.Throws<SqlException>(() => ConnectorFrameworkApi.GetConnectionSettings(1));
		}
	}
}
