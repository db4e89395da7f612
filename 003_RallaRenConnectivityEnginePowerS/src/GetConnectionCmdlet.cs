/*
 * Get-ConnectorFrameworkConnection passes an optional Id and Title to ConnectionManager and writes
 * the XDocument it returns to the pipeline.
 */
using System;
using System.Management.Automation;
using System.Xml.Linq;

namespace RallaRen.ConnectivityEngine.PowerShell
{
  [Cmdlet(VerbsCommon.Get, "ConnectorFrameworkConnection")]
  public class GetConnectionCmdlet : CmdletBase
  {
    [Parameter(Mandatory = false, Position = 0, HelpMessage = "The id of the connection to be return")]
    public int Id;

    [Parameter(Mandatory = false, Position = 1, HelpMessage = "The name of the connection to be return")]
    public string Title;

    protected override void BeginProcessing()
    {
      // Missing input is not an error here. Id 0 and an empty Title are passed on unchanged to
      // ConnectionManager, which decides what to return.
      if (Id == 0 && String.IsNullOrEmpty(Title))
      {
        WriteHost("No connection id or title specified. All connection will be returned ", ConsoleColor.Green);
      }
    }

    protected override void ProcessRecord()
    {
      // Both messages appear when both Id and Title are given.
      if (Id != 0)
        WriteHost("Getting connection with Id " + Id.ToString(), ConsoleColor.Green);

      if (!String.IsNullOrEmpty(Title))
        WriteHost("Getting connection with Name " + Title, ConsoleColor.Green);

      ConnectionManager manager = new ConnectionManager();
      XDocument result = manager.GetConnection(Id, Title); // passing parameters as is to let the Manager decide which one to use

      WriteObject(result);
    }
  }
}
