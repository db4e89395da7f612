/*
 * Cmdlet that exports one content item by id or title and writes the resulting XML document to the
 * pipeline, where it can be piped into the import cmdlet; TemplateManager does the lookup and
 * serialization.
 */
using System;
using System.Xml.Linq;
using System.Management.Automation;
using RallaRen.ConnectivityEngine.PowerShell.Utility;


namespace RallaRen.ConnectivityEngine.PowerShell
{
    [Cmdlet(VerbsData.Export, "ConnectorFrameworkContent")]
    public class ExportContentCmdlet : CmdletBase
    {

        [Parameter(Mandatory = false, Position = 0, HelpMessage = "The id of the content to be exported")]
        public int Id;

        [Parameter(Mandatory = false, Position = 1, HelpMessage = "The name of the content to be exported")]
        public string Title;

        protected override void BeginProcessing()
        {
            // This runs once before any record, so a call naming neither Id nor Title fails before
            // anything is looked up.
            if (Id == 0 && string.IsNullOrEmpty(Title))
            {
                throw new Exception("You need to specify either a Id or Title");
            }
        }

        protected override void ProcessRecord()
        {
            // If both Id and Title are given, both messages print, but the export itself uses Id
            // and ignores Title.
            if (Id != 0)
                WriteHost("Exporting content with Id " + Id, ConsoleColor.Green);
            if (!string.IsNullOrEmpty(Title))
                WriteHost("Exporting content with Name " + Title, ConsoleColor.Green);

            TemplateManager templateManager = new TemplateManager(WriteHost);

            XDocument result = templateManager.ExportContent(Id, Title);

            WriteObject(result);
        }


    }
}
