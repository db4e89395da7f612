/*
 * Compiles script source text into an in-memory assembly with the VB or C# CodeDom compiler, and
 * creates an object from a type that implements a named interface. The language overloads pick a
 * compiler version from app settings or fall back to v4.0, build the matching provider, and pass
 * down to the array overload. That overload merges the caller's references with a fixed framework
 * list plus any libraries configured in app settings. FindInterface scans a given assembly and
 * instantiates the first matching type.
 */
using Microsoft.CSharp;
using Microsoft.VisualBasic;
using System;
using System.Collections.Generic;
using System.CodeDom.Compiler;
using System.Linq;
using System.Reflection;
using System.Configuration;

namespace RallaRen.Scripting
{
    public class Scripting
    {
        public enum Languages
        {
            VB,
            CSharp
        }
        public const string APPSETTINGS_SCRIPTINGKEY = "ScriptLibraries";
        public const string APPSETTINGS_SCRIPTVERSIONKEY = "ScriptEngineVersion";
        public const string DEFAULT_NETENGINE_VERSION = "v4.0";
        /// <summary>
        /// Splits the ScriptLibraries setting, so "A.dll;#;B.dll" yields the references A.dll and
        /// B.dll.
        /// </summary>
        public const string SCRIPTINGREFERENCES_SEPARATOR = ";#;";
        public static CompilerResults CompileScript(string source, string reference, Languages language, string version)
        {
            CodeDomProvider provider = null;
            Dictionary<string, string> opts = new Dictionary<string, string>();
            opts.Add("CompilerVersion", version);
            // Only the two enum members create a provider; any other cast value leaves provider
            // null when it is passed on.
            switch (language)
            {
                case Languages.VB:
                    provider = new VBCodeProvider(opts);
                    break;
                case Languages.CSharp:
                    provider = new CSharpCodeProvider(opts);
                    break;
            }
            return CompileScript(source, reference, provider);
        }

        public static CompilerResults CompileScript(string source, string reference, Languages language)
        {
            string version = DEFAULT_NETENGINE_VERSION;
            if (ConfigurationManager.AppSettings.AllKeys.Contains(APPSETTINGS_SCRIPTVERSIONKEY))
            {
                string val = ConfigurationManager.AppSettings[APPSETTINGS_SCRIPTVERSIONKEY];
                // Only values starting with a lowercase "v", such as "v3.5", replace the default;
                // "4.0" or a blank value keeps v4.0.
                if (!string.IsNullOrWhiteSpace(val) && val.StartsWith("v"))
                    version = val;
            }
            return CompileScript(source, reference, language, version);
        }

        public static CompilerResults CompileScript(string source, string reference, CodeDomProvider provider)
        {
            return CompileScript(source, new string[] { reference }, provider);
        }

        public static string[] LoadReferences()
        {
            List<string> refs = new List<string>(new string[] {
                "System.dll",
                "System.Data.dll",
                "System.Xml.dll",
                "System.Web.dll",
                "System.DirectoryServices.dll",
                "System.Security.dll",
                "System.Core.dll"
            });
            if (ConfigurationManager.AppSettings.AllKeys.Contains(APPSETTINGS_SCRIPTINGKEY))
            {
                string val = ConfigurationManager.AppSettings[APPSETTINGS_SCRIPTINGKEY];
                if (!string.IsNullOrWhiteSpace(val))
                    refs.AddRange(val.Split(new string[] { SCRIPTINGREFERENCES_SEPARATOR }, StringSplitOptions.RemoveEmptyEntries));
            }
            return refs.ToArray();
        }

        public static CompilerResults CompileScript(string source, string[] references, CodeDomProvider provider)
        {
            CompilerParameters opts = new CompilerParameters()
            {
                GenerateExecutable = false,
                GenerateInMemory = true,
                IncludeDebugInformation = false
            };
            opts.ReferencedAssemblies.AddRange(references);
            // Configured references are appended after the caller's references, and no
            // de-duplication is done here.
            opts.ReferencedAssemblies.AddRange(LoadReferences());
            return provider.CompileAssemblyFromSource(opts, new string[] { source });
        }

        public static object FindInterface(Assembly dll, string interfaceName)
        {
            Type[] types = dll.GetTypes();
            for (int i = 0; i < types.Length; i++)
            {
                Type obj = types[i];
                // The interface name is matched case-insensitively, and the first type in GetTypes
                // order wins; CreateInstance uses that type's parameterless constructor, and null
                // is returned when no type matches.
                if (obj.GetInterface(interfaceName, true) != null)
                    return dll.CreateInstance(obj.FullName);
            }
            return null;
        }
    }
}
