using Xunit;

namespace PowerShell.Tests
{
	/// <summary>
	/// The rules the cmdlets rest on, run in PowerShell: what a template import saves and refuses, and
	/// the checks the schedule is built under before any job is looked up.
	/// </summary>
	public class RuleTests
	{
		const string Template = "$t = [Xml.Linq.XDocument]::Parse('<TemplateContent>{0}</TemplateContent>')\n";

		[Fact]
		public void ImportOfContentOnlyLinksItToTheGivenConnection()
		{
			var output = Pwsh.Run("Use-ConfigurationStore @([DorbeRex.Search.DataAccess.ConnectionItem]@{ Id = 4; Title = 'Share' }, [DorbeRex.Search.DataAccess.ContentItem]@{ Id = 9; Title = 'Docs'; ConnectionId = 4 })\n"
				+ "$template = Export-ConnectorFrameworkContent 9\n"
				+ "Import-ConnectorFrameworkContent $template -ConnectionId 7 -IncludeContent\nShow-ConfigurationStore");

			Assert.DoesNotContain("Connection item added", output);
			Assert.Contains("item: ContentItem 102 Docs 7", output);
		}

		[Theory]
		// Elements without the type attributes are skipped: nothing is imported.
		[InlineData("<Note>no item</Note>", "The import operation found an error.")]
		// Only the four item types may be read from a template.
		[InlineData("<Process FullClassName=\"System.Diagnostics.Process\" FullAssemblyName=\"System.Diagnostics.Process\" />", "Type System.Diagnostics.Process is not a supported template item type.")]
		public void ImportRefusesTemplatesWithoutItems(string element, string message)
		{
			var output = Pwsh.Run("Use-ConfigurationStore @()\n" + Template.Replace("{0}", element) + "Import-ConnectorFrameworkContent $t\nShow-ConfigurationStore");

			Assert.Contains(message, output);
			Assert.DoesNotContain("item:", output);
		}

		[Theory]
		[InlineData("-ContentTask -SiteTask -Daily -RunEvery 1", "The different provider was already specifiedContent")]
		[InlineData("-ContentTask -RunEvery 1", "Please specify the scheduale type:DailySchedule, WeeklySchedule or MonthlySchedule")]
		[InlineData("-ContentTask -Monthly -RunEvery 1", "A month must be selected")]
		[InlineData("-ContentTask -Weekly -RunEvery -1", "Invalid Week Interval value: must be a positive integer.")]
		[InlineData("-ContentTask -Daily -RunEvery 1 -RepeatWithinTheDay true -EveryXMinutes 1500 -RunFor 1600", "Invalid Repeat Every value: must be an integer between 0 and 1400.")]
		[InlineData("-ContentTask -Daily -RunEvery 1 -RepeatWithinTheDay TRUE -EveryXMinutes 60 -RunFor 30", "Invalid Repeat For value: must be an integer not smaller than Repeat Every value.")]
		// A start time without a colon fails when the minutes are read.
		[InlineData("-ContentTask -Daily -RunEvery 1 -StartTime 230", "Schedule job error: Index was outside the bounds of the array.")]
		public void ScheduleIsCheckedBeforeTheJobIsLookedUp(string arguments, string message)
		{
			var start = arguments.Contains("StartTime") ? "" : " -StartTime 2:30";
			var output = Pwsh.Run("New-ConnectivityEngineJobSchedule -ScheduleTaskFor Docs -JobName 'Target Full Update' " + arguments + start);

			Assert.Contains(message, output);
			Assert.DoesNotContain("network-related", output);
		}
	}
}
