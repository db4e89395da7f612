/*
 * Import-ConnectorFrameworkDataset takes an XDocument template, directly or from the pipeline, and
 * has TemplateManager import the parts chosen by the switches. IncludeAll turns on the connection,
 * dataset and metadata parts together, and a non-zero ConnectionId links the dataset to an
 * existing connection. BeginProcessing checks the input and prints what will happen. ProcessRecord
 * runs once per template and reports success or failure from the boolean result.
 */
using System;
using System.Management.Automation;
using System.Xml.Linq;

namespace RallaRen.ConnectivityEngine.PowerShell
{
  [Cmdlet(VerbsData.Import, "ConnectorFrameworkDataset")]
  public class ImportDataSetCmdlet : CmdletBase
  {
    [Parameter(Mandatory = true, Position = 0, HelpMessage = "The xml object to be imported", ValueFromPipeline = true)]
    public XDocument TemplateToImport;

    /// <summary>
    /// 0 means no existing connection is named.
    /// </summary>
    [Parameter(Mandatory = false, Position = 1, HelpMessage = "The id of the connection to be associated with this dataset")]
    public int ConnectionId;

    [Parameter(HelpMessage = "Import the connection associated to this dataset", Mandatory = false, ValueFromPipelineByPropertyName = true, ValueFromPipeline = true, Position = 2)]
    public SwitchParameter IncludeConnection { get; set; }

    [Parameter(HelpMessage = "Import the dataset", Mandatory = false, ValueFromPipelineByPropertyName = true, ValueFromPipeline = true, Position = 3)]
    public SwitchParameter IncludeDataSet { get; set; }

    [Parameter(HelpMessage = "Import the metadata associated to this content", Mandatory = false, ValueFromPipelineByPropertyName = true, ValueFromPipeline = true, Position = 4)]
    public SwitchParameter IncludeMetadata { get; set; }

    [Parameter(HelpMessage = "Import entire dataset object with its connection", Mandatory = false, ValueFromPipelineByPropertyName = true, ValueFromPipeline = true, Position = 5)]
    public SwitchParameter IncludeAll { get; set; }

    protected override void BeginProcessing()
    {
      // A piped template is bound only after BeginProcessing, so only a direct call is checked here.
      if (TemplateToImport == null && !MyInvocation.ExpectingInput)
      {
        throw new Exception("You need to specify an XDocument object to be imported");
      }

      // A given ConnectionId takes precedence in the message; the connection-import notice shows
      // only when no ConnectionId is set.
      if (ConnectionId != 0)
        WriteHost("This dataset will be associated with the Connection with Id: " + ConnectionId.ToString(), ConsoleColor.Green);
      else if (IncludeConnection || IncludeAll)
      {
        WriteHost("The connection object from template will be added to your configuration", ConsoleColor.Green);
      }
    }

    protected override void ProcessRecord()
    {
      // Runs once per template, so each piped XDocument is imported separately.
      WriteHost("Started import process", ConsoleColor.Green);
      TemplateManager manager = new TemplateManager(WriteHost);
      // passing parameters as is to let the Manager decide which one to use
      var result = manager.Import(TemplateToImport, ConnectionId, IncludeConnection || IncludeAll, IncludeDataSet || IncludeAll, IncludeMetadata || IncludeAll);
      
      // A false result only gets a console pointer to the logs; the cmdlet writes no object and no
      // error record.
      if (result)
      {
        WriteHost("The import operation finished successfully", ConsoleColor.Green);
      }
      else
      {
        WriteHost("The import operation found an error. Please check the logs for details.", ConsoleColor.Red);
      }
    }
  }
}
