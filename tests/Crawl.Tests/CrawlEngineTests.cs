using System;
using System.Collections;
using System.Data;
using System.IO;
using System.Linq;
using DorbeRex.Search.Admin;
using DorbeRex.Search.Business;
using DorbeRex.Search.Common;
using DorbeRex.Search.Common.Business;
using DorbeRex.Search.Common.Admin;
using DorbeRex.Search.DataAccess;
using DorbeRex.Search.Service;
using DorbeRex.Search.Service.Interfaces.V4;
using DorbeRex.Toolkit.Common.Crawl;
using RallaRen.Search.Common;
using Xunit;

namespace Crawl.Tests
{
	/// <summary>
	/// The crawl engine's joints: the licence check, the target factory and its manifests, the
	/// database manager, and the conversion of connector metadata values into data set columns.
	/// </summary>
	public class CrawlEngineTests
	{
		static CrawlEngineTests() => Logging.Configure();

		[Fact]
		public void LicenceCheckRefuses()
		{
			var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "crawl-tests", "License")).FullName;
			Assert.Equal("Unknown", ProductVersionUtilities.GetLicenseState(folder));
			Assert.Contains("not accepted", ProductVersionUtilities.GetLicenseInfo(folder).Issues);
		}

		[Fact]
		public void DestinationFactoryResolvesHandlersFromManifests()
		{
			var plugins = Directory.CreateDirectory(Path.Combine(new ServerConfiguration().GetPluginsBaseDir(), "NotATarget")).FullName;
			File.WriteAllText(Path.Combine(plugins, "NotATarget.manifest"), "{ \"Title\": \"Not a target\", \"Class\": \"System.Text.StringBuilder\", \"Assembly\": \"mscorlib\" }");

			try
			{
				var factory = new DestinationFactory();
				Assert.Contains("was not found", Assert.Throws<ApplicationException>(() => factory.Create("Unknown.Target, Unknown")).Message);
				Assert.Contains("does not implement", Assert.Throws<ApplicationException>(() => factory.Create("system.text.stringbuilder, MSCORLIB")).Message);
			}
			finally { Directory.Delete(plugins, true); }
		}

		[Fact]
		public void DatabaseManagerReachesSqlServerAndFailsCleanlyWithoutOne()
		{
			var database = new DatabaseConnectionItem
			{
				DatabaseConnectionMode = DatabaseConnectionMode.Basic, ServerName = "127.0.0.1", DatabaseName = "ConnectivityHub",
				DatabaseAuthenticationType = DatabaseAuthenticationType.Impersonate, UserId = "sa", Password = "none", Type = DatabaseConnectionType.ConfigurationDatabase
			};
			var manager = new DatabaseManager();
			Assert.Equal(0, manager.GetVersion(database));
			var error = Record.Exception(() => manager.CreateDatabase(database));
			Assert.True(error is Microsoft.Data.SqlClient.SqlException || error?.InnerException is Microsoft.Data.SqlClient.SqlException, error?.ToString());
		}

		[Fact]
		public void DeploymentScriptSplitsAtGoLines()
		{
			var script = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ConnectivityHub_Database_Deploy.sql"));
			var commands = DatabaseManager.GetCommands(script);
			Assert.True(commands.Count > 10);
			Assert.DoesNotContain(commands, c => c.Split('\n').Any(line => line.Trim().Equals("GO", StringComparison.OrdinalIgnoreCase)));
			Assert.Equal(new[] { "a\n", "b" }, DatabaseManager.GetCommands("a\nGO\nb"));
		}

		[Fact]
		public void MetadataValuesBecomeTypedColumns()
		{
			Assert.Equal(typeof(string[]), MetadataValueProcessor.BuildColumnFromMetadataValue(new MetaDataValue { PropertyName = "tags", DataType = MetaDataTypeEnum.String, IsMultiValue = true }).DataType);
			Assert.Equal(typeof(int[]), MetadataValueProcessor.BuildColumnFromMetadataValue(new MetaDataValue { PropertyName = "ids", DataType = MetaDataTypeEnum.Integer, Value = new[] { 1 } }).DataType);
			Assert.Equal(typeof(bool[]), MetadataValueProcessor.BuildColumnFromMetadataValue(new MetaDataValue { PropertyName = "flags", DataType = MetaDataTypeEnum.Bool, IsMultiValue = true }).DataType);
			Assert.Equal(typeof(DataTable), MetadataValueProcessor.BuildColumnFromMetadataValue(new MetaDataValue { PropertyName = "rows", DataType = MetaDataTypeEnum.Table }).DataType);
			Assert.Throws<ArgumentException>(() => MetadataValueProcessor.BuildColumnFromMetadataValue(new MetaDataValue { PropertyName = "file", DataType = MetaDataTypeEnum.File }));

			// A date without a time zone is taken as UTC; other dates are converted to UTC.
			var table = new DataTable();
			table.Columns.Add(MetadataValueProcessor.BuildColumnFromMetadataValue(new MetaDataValue { PropertyName = "modified", DataType = MetaDataTypeEnum.Date }));
			var row = table.NewRow();
			MetadataValueProcessor.SetDateTimeValue(new MetaDataValue { PropertyName = "modified", Value = new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Unspecified) }, row);
			Assert.Equal(new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc), (DateTime)row["modified"]);
			var local = new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Local);
			MetadataValueProcessor.SetDateTimeValue(new MetaDataValue { PropertyName = "modified", Value = local }, row);
			Assert.Equal(local.ToUniversalTime(), (DateTime)row["modified"]);
		}

		[Fact]
		public void MetadataPropertyWithoutAValueTakesItsColumn()
		{
			// A property new in the UI may carry its column but no value yet.
			var property = new ContentMetadataItem { Property = "department", Column = "[dept]", IsActive = true, Value = null };
			var processor = new MetadataProcessor(null, new SqlConnectionItem(), new SqlContentItem(), new[] { property });
			var table = new DataTable();
			table.Columns.Add("dept");
			table.Rows.Add("Sales");
			var data = new DataSet();
			data.Tables.Add(table);
			var result = processor.ProcessMetadata(data, new SPWMetaDataCollection(), new Hashtable(), new Hashtable(), new MetadataProcessorItem(), new Hashtable());
			Assert.Equal("Sales", result.MetaDataCollection.Single().dataValue);
		}
	}
}
