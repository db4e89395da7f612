using DorbeRex.Search.Logging;
using RallaRen.Scripting;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.CodeDom.Compiler;
using System.Reflection;
using DorbeRex.Search.Service.Interfaces.Attributes;
using DorbeRex.Search.Service.Interfaces.Properties;

namespace DorbeRex.Search.Service.Interfaces.Processing
{
    /// <summary>
    /// Runs for both security and metadata processing, so every configured script sees the item in
    /// both passes.
    /// </summary>
    [AppliedProcessing((ProcessingTypeFlags.SecurityProcessing | ProcessingTypeFlags.MetadataProcessing))]
    public class ScriptingStage : IProcessingStage
    {
        public static string AssemblyDirectory
        {
            get
            {
                // CodeBase is a file URI, so the path is taken from the URI and unescaped; for
                // example, a space encoded as %20 becomes a real space before the directory is
                // taken.
                var codeBase = new UriBuilder(Assembly.GetExecutingAssembly().CodeBase);
                var path = Uri.UnescapeDataString(codeBase.Path);
                return Path.GetDirectoryName(path);
            }
        }

        /// <summary>
        /// Logger instance for ScriptingStage class.
        /// </summary>
        private static readonly ILogger log = LogManager.GetLogger(typeof(ScriptingStage));

        /// <summary>
        /// The compiled script of each script path, shared by the threads that run the stage.
        /// </summary>
        private static readonly ConcurrentDictionary<string, IScript> compiledScripts = new ConcurrentDictionary<string, IScript>();

        /// <summary>
        /// Process the data of an item to transform it
        /// </summary>
        /// <param name="itemReturn">Content, metadata and security info fetched from the source</param>
        /// <param name="param">Connection parameters to access the data source from this server</param>
        /// <remarks>
        /// Each configured script file is compiled (C# for files ending in .cs, VB otherwise) once per
        /// process, on its first item, and run against every item.
        /// </remarks>
        public void ProcessItem(IBaseItemReturn itemReturn, ConnectionParams param)
        {
            log.Debug("[ScriptingStage] Start processing the item");
            // Scripts run in configuration order against the same item, so a later script sees the
            // changes made by earlier ones. An empty setting leaves the item untouched.
            foreach (string scriptPath in Settings.Default.ScriptingFilePath)
            {
                log.Debug($"[ScriptingStage] Current script path {scriptPath}");

                Scripting.Languages lang = Scripting.Languages.VB;
                // The match is case-sensitive, so a file ending in ".CS" is compiled as VB.
                if (scriptPath.EndsWith(".cs"))
                {
                    lang = Scripting.Languages.CSharp;
                }
                IScript script;
                if (!compiledScripts.TryGetValue(scriptPath, out script))
                {
                    using (StreamReader inputFile = new StreamReader(scriptPath))
                    {
                        // The compiled script references this library from the running assembly's
                        // folder so that IScript, ItemReturn and ConnectionParams resolve. The file is
                        // read and compiled on its first item only; later items reuse the script.
                        CompilerResults results = Scripting.CompileScript(BuildScript(inputFile.ReadToEnd(), lang), Path.Combine(AssemblyDirectory, "DorbeRex.Search.Service.Interfaces.dll"), lang);

                        // A compile failure stops the whole item, and no later script runs.
                        if (results.Errors.HasErrors)
                        {
                            log.Error($"[ScriptingStage] There was an error compiling the script at: {scriptPath}.Errors {string.Join("\r\n", results.Errors.Cast<CompilerError>())} " );
                            throw new Exception("[ScriptingStage] There was an error compiling the script at: " + scriptPath + "\r\n" + string.Join("\r\n", results.Errors.Cast<CompilerError>()));
                        }
                        // The cast assumes the compiled assembly holds an IScript implementation,
                        // which the wrapper built by BuildScript always supplies.
                        script = compiledScripts.GetOrAdd(scriptPath, (IScript)Scripting.FindInterface(results.CompiledAssembly, "IScript"));
                    }
                }
                script.Run((ItemReturn)itemReturn, param);
            }
        }

        /// <summary>
        /// Wraps the script body inside the Run method of a generated Script class, so script files
        /// hold only statements that use the "item" and "param" names.
        /// </summary>
        private string BuildScript(string baseScript, Scripting.Languages lang)
        {
            string scriptBase = string.Empty;
            if (lang == Scripting.Languages.CSharp)
            {
                scriptBase = @"
                    using System;
                    using System.Collections.Generic;
                    using System.Linq;
                    using System.Text;
                    using System.Threading.Tasks;
                    using DorbeRex.Search.Service.Interfaces.Processing;

                    namespace DorbeRex.Search.Service.Interfaces.Processing
                    {
                        public class Script : IScript
                        {
                            public void Run(ItemReturn item,ConnectionParams param)
                            {
                                <INNERSCRIPT>
                            }
                        }
                    }";
            }
            else
            {
                scriptBase = @"
                    Imports System
                    Imports System.Collections.Generic
                    Imports System.Linq
                    Imports System.Text
                    Imports System.Threading.Tasks
                    Imports DorbeRex.Search.Service.Interfaces.Processing
                    Imports DorbeRex.Search.Service.Interfaces

                    Public Class Script
	                    Implements IScript
                        Public Sub Run(ByVal item As ItemReturn,ByVal param As ConnectionParams) Implements IScript.Run
		                    <INNERSCRIPT>
	                    End Sub
                    End Class";
            }
            // Every placeholder is replaced with the raw script text, with no escaping, so the
            // body must be valid code in the chosen language.
            return scriptBase.Replace("<INNERSCRIPT>", baseScript);
        }
    }
}
