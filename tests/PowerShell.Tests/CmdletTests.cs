using Xunit;

namespace PowerShell.Tests
{
	/// <summary>
	/// Each cmdlet as a user runs it in PowerShell, with its parameters bound and its output written:
	/// the template cmdlets and get-connection over an in-memory configuration database, get-connection,
	/// start-job and schedule-job against the configuration database and job store the module's
	/// web.config names (SQL Server on 127.0.0.1, not there).
	/// </summary>
	public class CmdletTests
	{
		const string ShareAndDocs = "Use-ConfigurationStore @([DorbeRex.Search.DataAccess.ConnectionItem]@{ Id = 4; Title = 'Share' }, [DorbeRex.Search.DataAccess.ContentItem]@{ Id = 9; Title = 'Docs'; ConnectionId = 4 })\n";

		const string FullUpdateJob = "[DorbeRex.Search.DataAccess.JobDefinitionItem]@{ Id = 2; Title = 'Target Full Update'; Type = 'ContentSource'; IsAllowSchedule = $true;"
			+ " Handler = 'RallaRen.Search.JobFramework.DistributedJobs.DistributedDestinationFullUpdateJob,RallaRen.Search.JobFramework' }";

		[Fact]
		public void GetConnectionWritesTheConnectionAsXml()
		{
			var output = Pwsh.Run(ShareAndDocs + "(Get-ConnectorFrameworkConnection -Title Share).Root.ToString()");

			Assert.Contains("Getting connection with Name Share", output);
			Assert.Contains("<NullableId>4</NullableId>", output);
			Assert.Contains("<Title>Share</Title>", output);
		}

		[Fact]
		public void GetConnectionWithoutSqlServerIsAnErrorRecord()
		{
			var output = Pwsh.Run("Get-ConnectorFrameworkConnection 3\n\"errors: $($Error.Count) $($Error[0].Exception.GetType().FullName): $($Error[0].Exception.Message)\"");

			Assert.Contains("Getting connection with Id 3", output);
			Assert.Contains("A network-related or instance-specific error occurred while establishing a connection to SQL Server", output);
			Assert.Contains("errors: 1 Microsoft.Data.SqlClient.SqlException", output);
		}

		[Fact]
		public void WebServiceConnectionImportReachesTheConfigurationDatabase()
		{
			// The template as the export writes it: the item's data contract with its type's names.
			var output = Pwsh.Run("$item = [DorbeRex.Search.DataAccess.WsConnectionItem]@{ Title = 'Service'; WsDiscoveryXml = '<DiscoveryInfo />' }\n"
				+ "$xml = [IO.MemoryStream]::new(); [Runtime.Serialization.DataContractSerializer]::new($item.GetType()).WriteObject($xml, $item)\n"
				+ "$element = [Xml.Linq.XElement]::Parse([Text.Encoding]::UTF8.GetString($xml.ToArray()))\n"
				+ "$element.SetAttributeValue('FullClassName', $item.GetType().FullName); $element.SetAttributeValue('FullAssemblyName', $item.GetType().Assembly.FullName)\n"
				+ "Import-ConnectorFrameworkContent ([Xml.Linq.XDocument]::new([Xml.Linq.XElement]::new('TemplateContent', $element)))");

			// The save reads DiscoveryInfo (034's types: System.Web's TextBoxMode, System.Web.Services'
			// WebService) before it opens the configuration database, where no SQL Server answers.
			Assert.Contains("Connection item cannot be saved. Exception: Microsoft.Data.SqlClient.SqlException", output);
		}

		[Fact]
		public void ContentTemplateExportedAndImportedAsACopy()
		{
			var output = Pwsh.Run(ShareAndDocs
				+ "$template = Export-ConnectorFrameworkContent -Title Docs\n"
				+ "$template.ToString().Replace('>Docs<', '>Docs 2<').Replace('>Share<', '>Share 2<') | Set-Content docs.xml\n"
				+ "[Xml.Linq.XDocument]::Load((Resolve-Path docs.xml)) | Import-ConnectorFrameworkContent\nShow-ConfigurationStore; Remove-Item docs.xml");

			Assert.Contains("Exporting content with Name Docs", output);
			Assert.Contains("Connection item added to configuration.", output);
			Assert.Contains("Content item added to configuration.", output);
			Assert.Contains("The import operation finished successfully", output);
			// The copies get ids of their own and the content belongs to the copied connection.
			Assert.Contains("item: ConnectionItem 102 Share 2", output);
			Assert.Contains("item: ContentItem 103 Docs 2 102", output);
		}

		[Fact]
		public void DatasetTemplateExportedAndImportedAsACopy()
		{
			var output = Pwsh.Run("Use-ConfigurationStore @([DorbeRex.Search.DataAccess.SqlDatasetConnectionItem]@{ Id = 5; Title = 'Sales db' }, [DorbeRex.Search.DataAccess.SqlDatasetContentItem]@{ Id = 6; Title = 'Customers'; DatasetConnectionId = 5 })\n"
				+ "$template = Export-ConnectorFrameworkDataset 6\n$template.Root.Elements() | ForEach-Object { \"element: $($_.Attribute('FullClassName').Value)\" }\n"
				+ "Import-ConnectorFrameworkDataset ([Xml.Linq.XDocument]::Parse($template.ToString().Replace('>Customers<', '>Customers 2<'))) -IncludeDataSet -ConnectionId 5\nShow-ConfigurationStore");

			Assert.Contains("element: DorbeRex.Search.DataAccess.SqlDatasetConnectionItem", output);
			Assert.Contains("element: DorbeRex.Search.DataAccess.SqlDatasetContentItem", output);
			Assert.Contains("This dataset will be associated with the Connection with Id: 5", output);
			Assert.Contains("Dataset item added to configuration.", output);
			Assert.DoesNotContain("Dataset connection item added", output);
			Assert.Contains("item: SqlDatasetContentItem 102 Customers 2 5", output);
		}

		[Fact]
		public void DatasetImportedWithItsConnectionBelongsToTheImportedConnection()
		{
			var output = Pwsh.Run("Use-ConfigurationStore @([DorbeRex.Search.DataAccess.SqlDatasetConnectionItem]@{ Id = 5; Title = 'Sales db' }, [DorbeRex.Search.DataAccess.SqlDatasetContentItem]@{ Id = 6; Title = 'Customers'; DatasetConnectionId = 5 })\n"
				+ "$template = Export-ConnectorFrameworkDataset 6\n"
				+ "Import-ConnectorFrameworkDataset ([Xml.Linq.XDocument]::Parse($template.ToString().Replace('>Customers<', '>Customers 2<').Replace('>Sales db<', '>Sales db 2<'))) -IncludeAll\nShow-ConfigurationStore");

			Assert.Contains("item: SqlDatasetConnectionItem 102 Sales db 2", output);
			Assert.Contains("item: SqlDatasetContentItem 103 Customers 2 102", output);
		}

		[Fact]
		public void StartJobReachesTheJobStore()
		{
			var output = Pwsh.Run(ShareAndDocs + "[ConfigurationStore]::Items.Add(" + FullUpdateJob + ")\n"
				+ "Start-ConnectivityEngineJob -ContentTask -ScheduleTaskFor Docs -JobName 'target full update' -AlertMeOnEmail admin@example.com");

			// Quartz's store opens the configuration database first: no SQL Server answers.
			Assert.Contains("Executing job error: Database schema validation failed", output);
			Assert.DoesNotContain("Task has been started", output);
		}

		[Fact]
		public void StartJobWithWhatIfStartsNothing()
		{
			var output = Pwsh.Run(ShareAndDocs + "[ConfigurationStore]::Items.Add(" + FullUpdateJob + ")\n"
				+ "Start-ConnectivityEngineJob -ContentTask -ScheduleTaskFor Docs -JobName 'target full update' -WhatIf");

			Assert.Contains("What if: Performing the operation \"Start job\" on target \"target full update\".", output);
			Assert.DoesNotContain("Executing job error", output);
		}

		[Fact]
		public void ScheduleJobReachesTheJobStore()
		{
			var output = Pwsh.Run(ShareAndDocs + "[ConfigurationStore]::Items.Add(" + FullUpdateJob + ")\n"
				+ "New-ConnectivityEngineJobSchedule -ContentTask -ScheduleTaskFor Docs -JobName 'Target Full Update' -Weekly -SelectedDay Monday -StartTime 2:30 -RunEvery 1 -LogLevel Debug");

			Assert.Contains("Schedule job error: Database schema validation failed", output);
			Assert.DoesNotContain("Task has been scheduled", output);
		}

		[Fact]
		public void ExportWithoutIdOrTitleIsRefused()
		{
			var output = Pwsh.Run("Export-ConnectorFrameworkContent\n\"errors: $($Error.Count)\"");

			Assert.Contains("You need to specify either a Id or Title", output);
			Assert.Contains("errors: 1", output);
		}
	}
}
