/*
 * Compiles a C# directory reader from a script file at run time and keeps the last built instance
 * in static fields. Compile hashes the file's full path and last write time together with the type
 * name and connection string. When the hash matches the stored one, the cached reader is returned.
 * Otherwise the file is compiled against fixed assembly references, the named type is created with
 * the custom parameters and connection string, and the new hash is stored. Only one reader is
 * cached, so alternating between configurations rebuilds each time.
 */
using RallaRen.Scripting;
using RallaRen.Search.Security.Interfaces;
using System;
using System.CodeDom.Compiler;
using System.IO;
using System.Reflection;

namespace RallaRen.Search.Security.TestDirectory
{
    public static class ScriptTargetDirectoryCompiler
    {
        private static readonly object _targetDirectoryCompilationSync = new object();
        /// <summary>
        /// Null until the first successful build, so the first call always compiles.
        /// </summary>
        private static int? _lastTargetDirectoryHashCode = null; 
        private static ITargetDirectoryReader _targetDirectoryReader = null;

        public static ITargetDirectoryReader Compile(string scriptTargetDirectoryPath, string TargetDirectoryTypeName, string customParameters, string connectionString)
        {
            // The key test and the read of the reader both run under the lock, so two threads
            // never compile at once and each caller gets the reader for its own configuration.
            ITargetDirectoryReader targetDirectoryReader;
            {
                lock (_targetDirectoryCompilationSync)
                {
                    if (_lastTargetDirectoryHashCode != GetScriptHashCode(scriptTargetDirectoryPath, TargetDirectoryTypeName, connectionString))
                    {
                        string code = File.ReadAllText(scriptTargetDirectoryPath);
                        // In a web host it is the site's bin folder, whatever the request path or thread
                        // (this assembly runs from a shadow copy). Otherwise it is the folder of this assembly.
                        string binFolder = System.Web.Hosting.HostingEnvironment.IsHosted ? System.Web.HttpRuntime.BinDirectory : Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

                        // The script is compiled against the data access, security, Json and
                        // SqlClient assemblies from the bin folder, plus System.Data.Common by
                        // name.
                        CompilerResults compilerResults = Scripting.Scripting.CompileScript(
                            code, 
                            new string[] { 
                            Path.Combine(binFolder, "DorbeRex.Search.DataAccess.dll") 
                            , Path.Combine(binFolder, "RallaRen.Search.Security.dll") 
                            , Path.Combine(binFolder, "Newtonsoft.Json.dll") 
                            , Path.Combine(binFolder, "Microsoft.Data.SqlClient.dll") 
                            , "System.Data.Common.dll" 
                            }, 
                            CodeDomProvider.CreateProvider("CSharp"));

                        // Check for compilation errors
                        if (compilerResults.Errors.HasErrors)
                        {
                            System.Text.StringBuilder errorBuilder = new System.Text.StringBuilder();
                            foreach (CompilerError error in compilerResults.Errors)
                            {
                                if (!error.IsWarning)
                                    errorBuilder.AppendLine(string.Format("{0} (line {1})", error.ErrorText, error.Line));
                            }
                            // Only errors are listed, not warnings, one per line as "text (line
                            // n)". The hash is left unchanged, so the next call tries to compile
                            // again.
                            throw new ApplicationException(errorBuilder.ToString());
                        }

                        // Get the compiled type
                        Type generatedType = compilerResults.CompiledAssembly.GetType(TargetDirectoryTypeName);
                        // The type name must be the full name including namespace, and the type
                        // needs a public constructor taking two strings: the custom parameters and
                        // the connection string. The reader is assigned before the hash is stored,
                        // so a failure here leaves both as they were.
                        _targetDirectoryReader = (ITargetDirectoryReader)Activator.CreateInstance(generatedType, new object[] { customParameters, connectionString });
                        _lastTargetDirectoryHashCode = GetScriptHashCode(scriptTargetDirectoryPath, TargetDirectoryTypeName, connectionString);
                    }
                    targetDirectoryReader = _targetDirectoryReader;
                }
            }
            return targetDirectoryReader;
        }

        private static int GetScriptHashCode(string scriptTargetDirectoryPath, string TargetDirectoryTypeName, string connectionString)
        {
            var fileInfo = new FileInfo(scriptTargetDirectoryPath);
            // Editing the script changes its last write time and so the hash. string.GetHashCode
            // is only stable within one process, which is all this in-memory key needs.
            return $"{fileInfo.FullName}-{fileInfo.LastWriteTime}-{TargetDirectoryTypeName}-{connectionString ?? "NULL"}".GetHashCode();
        }

    }
}
