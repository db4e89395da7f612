/*
 * Export-ConnectorFrameworkDataset requires an Id or a Title, then has TemplateManager export that
 * dataset and writes the resulting XDocument to the pipeline.
 */
using System;
using System.Management.Automation;
using System.Xml.Linq;

namespace RallaRen.ConnectivityEngine.PowerShell
{
  [Cmdlet(VerbsData.Export, "ConnectorFrameworkDataset")]
  public class ExportDatasetCmdlet : CmdletBase
  {
    [Parameter(Mandatory = false, Position = 0, HelpMessage = "The id of the dataset to be exported")]
    public int Id;

    [Parameter(Mandatory = false, Position = 1, HelpMessage = "The name of the dataset to be exported")]
    public string Title;

    protected override void BeginProcessing()
    {
      // Id 0 counts as not given, so a non-zero Id or a non-empty Title is required. Both may be
      // supplied.
      if (Id == 0 && String.IsNullOrEmpty(Title))
      {
        throw new Exception("You need to specify either a Id or Title");
      }
    }

    protected override void ProcessRecord()
    {
      if (Id != 0)
        WriteHost("Exporting content with Id " + Id.ToString(), ConsoleColor.Green);

      if (!String.IsNullOrEmpty(Title))
        WriteHost("Exporting content with Name " + Title, ConsoleColor.Green);

      // TemplateManager receives WriteHost so it can report progress to the host.
      TemplateManager manager = new TemplateManager(WriteHost);
      XDocument result = manager.ExportDataset(Id, Title); // passing parameters as is to let the Manager decide which one to use

      WriteObject(result);
    }
  }
}
