/*
 * Cmdlet that takes an exported template document, from a parameter or the pipeline, and saves the
 * connection and content it holds through TemplateManager. BeginProcessing checks the input and
 * settles which parts to import. ProcessRecord then runs once per template with a fresh
 * TemplateManager, so a connection id saved from one template never carries into the next.
 */
using System;
using System.Xml.Linq;
using System.Management.Automation;
using RallaRen.ConnectivityEngine.PowerShell.Utility;

namespace RallaRen.ConnectivityEngine.PowerShell
{
    [Cmdlet(VerbsData.Import, "ConnectorFrameworkContent")]
    public class ImportContentCmdlet : CmdletBase
    {
        [Parameter(Mandatory = true, Position = 0, HelpMessage = "The xml object to be imported", ValueFromPipeline = true)]
        public XDocument TemplateToImport;

        [Parameter(Mandatory = false, Position = 1, HelpMessage = "The id of the connection to be associated with this content")]
        public int ConnectionId;

        [Parameter(HelpMessage = "Import the connection associated to this content", Mandatory = false,
            ValueFromPipelineByPropertyName = true, ValueFromPipeline = true, Position = 2)]
        public SwitchParameter IncludeConnection { get; set; }

        [Parameter(HelpMessage = "Import the content", Mandatory = false, ValueFromPipelineByPropertyName = true, ValueFromPipeline = true,
            Position = 3)]
        public SwitchParameter IncludeContent { get; set; }

        [Parameter(HelpMessage = "Import entire content object with its connection and metadata", Mandatory = false,
            ValueFromPipelineByPropertyName = true,
            ValueFromPipeline = true, Position = 5)]
        public SwitchParameter IncludeAll { get; set; }



        protected override void BeginProcessing()
        {
            // A piped template is bound only after BeginProcessing, so only a direct call is checked here.
            if (TemplateToImport == null && !MyInvocation.ExpectingInput)
            {
                throw new Exception("You need to specify an XDocument object to be imported");
            }

            // With no switch at all, the default is everything: IncludeAll is forced on, which
            // later turns on both the connection flag and the content flag.
            if (!IncludeConnection && !IncludeContent && !IncludeAll)
            {
                WriteHost("You can specify if you want to import the content or the connection item using ImportContent or ImportConnection.",ConsoleColor.Green);
                WriteHost("You did not specify an include parameter, so both the content and the connection will be imported",ConsoleColor.Green);
                IncludeAll = true;
            }

            // A nonzero ConnectionId only decides which connection the content is saved against; a
            // connection element in the template is still saved when IncludeConnection or
            // IncludeAll is set.
            if(ConnectionId != 0)
                WriteHost("This content will be associated with the Connection with Id: " + ConnectionId,ConsoleColor.Green);
            else if (IncludeConnection || IncludeAll)
            {
                WriteHost("The connection object from template will be added to your configuration",ConsoleColor.Green);
            }
           
        }

        protected override void ProcessRecord()
        {
            WriteHost("Started import process", ConsoleColor.Green);
            TemplateManager templateManager = new TemplateManager(WriteHost);
            // IncludeAll folds into both flags. For example, -IncludeContent -ConnectionId 7
            // passes (7, false, true, false): the connection element is skipped and the content is
            // saved against connection 7.
            bool success = templateManager.Import(TemplateToImport, ConnectionId, IncludeConnection||IncludeAll, IncludeContent||IncludeAll, IncludeAll);

            // success only means that at least one typed element was read; individual save
            // failures are reported in red by TemplateManager and do not clear it.
            if(success)
                WriteHost("The import operation finished successfully", ConsoleColor.Green);
            else
            {
                WriteHost("The import operation found an error. Please check the logs for details.", ConsoleColor.Red);
            }
        }


    }
}
