using System;
using System.CodeDom;
using System.CodeDom.Compiler;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using RallaRen.Scripting;
using DorbeRex.Toolkit.Common;
using DorbeRex.Security.Common;
using RallaRen.Search.Security;
using RallaRen.Search.Security.Interfaces;
using DorbeRex.Search.DataAccess;

namespace DorbeRex.Search.Common
{
	/// <summary>
	/// Helper class to Read and Compile scripts.
	/// </summary>
	public class ScriptingMethods
	{
		/// <summary>
		/// Represents what the script is targetted for
		/// </summary>
		public enum ScriptFunction
		{
			/// <summary>
			/// Assign TextField property
			/// </summary>
			TextField = 0,
			/// <summary>
			/// Assign Security Identity 
			/// </summary>
			Security = 1,
			/// <summary>
			/// Assign Document Name
			/// </summary>
			Name = 2,
			/// <summary>
			/// Main object filtering
			/// </summary>
			Filter = 3,
			/// <summary>
			/// Assign Document ACL
			/// </summary>
			ACL = 4,
			/// <summary>
			/// Assign MetaData 
			/// </summary>
			Meta = 5,
			/// <summary>
			/// None
			/// </summary>
			None = 6,
			/// <summary>
			/// User
			/// </summary>
			User = 7,
			/// <summary>
			/// Group
			/// </summary>
			Group = 8
		}

		/// <summary>
		/// Tries to compile supplied script.
		/// </summary>
		/// <param name="configService">Configuration service providing the DB configuration</param>
		/// <param name="scrpt">Script Code</param>
		/// <param name="extraScript">Additional library script</param>
		/// <param name="sType">Indicates whether the given script is bound to any particular target</param >	
		/// <param name="crawlSourceType">ServicePlugin.ExtraFunction.cssourcetype value</param>
		/// <param name="targetDirectoryType">Type of the target directory reader</param>
		/// <returns>Indication whether complie was successful</returns>
		/// <exception cref="ApplicationException">Scripting Exception</exception>
		public static bool TestScriptCompile(IConfigurationService configService, string scrpt, string extraScript, ScriptFunction sType, string crawlSourceType, Type targetDirectoryType)
		{
			var configSettings = configService.Get();
			// No cache is passed, so a test compile never stores its result.
			var isCompilationSuccessful = CompileIScript(scrpt, extraScript, sType, null, configSettings, crawlSourceType, targetDirectoryType) != null;
			return isCompilationSuccessful;
		}

		/// <summary>
		/// Compiles script scrpt and returns IScript object which can be used later to evaluate the code.
		/// </summary>
		/// <param name="scrpt">Script Code</param>
		/// <param name="sType">Indicates whether the given script is bound to any particular target</param >
		/// <param name="_scriptCache">A pool of script compilers</param>
		/// <param name="configSettings">DB configuration object</param>
		/// <param name="crawlSourceType">ServicePlugin.ExtraFunction.cssourcetype value</param>
		/// <returns>Compiled script</returns>
		/// <exception cref="ApplicationException">Scripting Exception</exception>
        public static IScript CompileIScript(
			string scrpt, string extraScript,
			ScriptFunction sType, Hashtable _scriptCache,
			DorbeRex.Search.DataAccess.ConfigurationItem configSettings, string crawlSourceType, Type targetDirectoryType = null)
        {
            IScript script = null;

            // The script is already in the cache, return as is
            if (_scriptCache != null && _scriptCache.ContainsKey(scrpt))
            {
                script = (IScript)_scriptCache[scrpt];
            }
            else
            {
                //Collect all assemblies which are used by Script
                var assemblyPathToReference = new List<string>()
            {
                //scripting execution engine
                Assembly.GetExecutingAssembly().Location,
                
                //required by script for type resolution
                System.Reflection.Assembly.Load(new AssemblyName("RallaRen.Search.Security")).Location,
                System.Reflection.Assembly.Load(new AssemblyName("DorbeRex.Search.DataAccess")).Location
            };

                String scriptExtraIncludes = GetScriptSource(sType);

                //Fall back to the target directory reader interface when no usable type is given
                if (targetDirectoryType == null || string.IsNullOrEmpty(targetDirectoryType.Assembly.Location))
                    targetDirectoryType = typeof(ITargetDirectoryReader);

                if (!assemblyPathToReference.Contains(targetDirectoryType.Assembly.Location))
                    assemblyPathToReference.Add(targetDirectoryType.Assembly.Location);

                scriptExtraIncludes = scriptExtraIncludes.Replace("<TargetDirectoryType>", targetDirectoryType.FullName);

                if (sType == ScriptingMethods.ScriptFunction.None)
                {
                    // For None the user script goes into the extra-code slot and the common
                    // library is not added.
                    scriptExtraIncludes = scriptExtraIncludes.Replace("<INSERTEXTRA>", scrpt); // just eval the script
                }
                else
                {
                    // Other types get the common library first, then extraScript, in the
                    // extra-code slot.
                    scriptExtraIncludes = scriptExtraIncludes.Replace("<INSERTEXTRA>",
                        CommonFunctions.MyToString(configSettings.CommonScriptLibrary) +
                        Environment.NewLine +
                        CommonFunctions.MyToString(extraScript));
                }

                switch (sType)
                {
                    case ScriptingMethods.ScriptFunction.Security:
                        scriptExtraIncludes = InsertCode(scriptExtraIncludes, scrpt, 2);
                        break;
                    case ScriptingMethods.ScriptFunction.TextField:
                        scriptExtraIncludes = InsertCode(scriptExtraIncludes, scrpt, 1);
                        break;
                    case ScriptingMethods.ScriptFunction.Name:
                        scriptExtraIncludes = InsertCode(scriptExtraIncludes, scrpt, 3);
                        break;
                    case ScriptingMethods.ScriptFunction.Filter:
                        scriptExtraIncludes = InsertCode(scriptExtraIncludes, scrpt, 4);
                        break;
                    case ScriptingMethods.ScriptFunction.ACL:
                        scriptExtraIncludes = InsertCode(scriptExtraIncludes, scrpt, 5);
                        break;
                    case ScriptingMethods.ScriptFunction.Meta:
                        scriptExtraIncludes = InsertCode(scriptExtraIncludes, scrpt, 7);
                        break;
                    case ScriptingMethods.ScriptFunction.User:
                        scriptExtraIncludes = InsertCode(scriptExtraIncludes, scrpt, 8);
                        break;
                    case ScriptingMethods.ScriptFunction.Group:
                        scriptExtraIncludes = InsertCode(scriptExtraIncludes, scrpt, 9);
                        break;
                    case ScriptingMethods.ScriptFunction.None:
                        // None leaves no script in any code slot; slot 10 receives "" and the rest
                        // get their defaults.
                        scriptExtraIncludes = InsertCode(scriptExtraIncludes, "", 10);
                        break;
                }

                // The template is compiled as VB, so scripts and libraries must be VB.
                var compiler = Scripting.CompileScript(scriptExtraIncludes, assemblyPathToReference.ToArray(), CodeDomProvider.CreateProvider("VB"));

                // Compile Errors, evaluate to false.
                if (compiler.Errors.Count == 0)
                {
                    script = (IScript)Scripting.FindInterface(compiler.CompiledAssembly, "IScript");
                    if (_scriptCache != null)
                    {
                        _scriptCache[scrpt] = script;
                    }
                }
                else
                {
                    var exceptMessage = "";
					foreach (CompilerError error in compiler.Errors)
					{
						exceptMessage += error.ErrorText;
                    }
                    if (!string.IsNullOrEmpty(CommonFunctions.MyToString(configSettings.CommonScriptLibrary)) | !string.IsNullOrEmpty(CommonFunctions.MyToString(extraScript)))
                    {
                        // The hint is added when either library is non-empty, since errors there
                        // fail every script.
                        exceptMessage = exceptMessage + Environment.NewLine + "Libraries exist - check compile issues there also";
                    }
                    // A failed compile throws rather than returning null, so TestScriptCompile
                    // reports failure only by this exception.
                    throw new ApplicationException(exceptMessage);
                }
            }

            return script;
        }

        /// <summary>
        /// Reads the default script template from the embedded resources.
        /// </summary>
        /// <param name="scriptType">the document feature being scripted</param>
        /// <returns>The script template source</returns>
        public static string GetScriptSource(ScriptFunction scriptType = ScriptFunction.None)
		{
			var file = Assembly.GetExecutingAssembly().GetManifestResourceStream("DorbeRex.Search.Common.defaultscript.txt");
			byte[] bytes = new byte[Convert.ToInt32(file.Length)];
			file.Read(bytes, 0, Convert.ToInt32(file.Length));
			// The template is read as ASCII; non-ASCII characters in it would be lost.
			string sscript = Encoding.ASCII.GetString(bytes);
			file.Close();
			return sscript;

		}

		private static string InsertCode(string source, string script, int currentPos)
		{
			string result = source;
			// Every placeholder from 1 to 10 is replaced so no marker is left in the compiled
			// source.
			for (int i = 1; i <= 10; i++)
			{
				if (i == currentPos)
				{
					result = result.Replace("<INSERTCODE" + i.ToString() + ">", script);
				}
				else
				{
					// Slots 3 and 5 not in use become empty; the line below then finds nothing
					// left to replace in them.
					if (i == 3 || i == 5)
					{
						result = result.Replace("<INSERTCODE" + i.ToString() + ">", string.Empty);
					}
					// Other unused slots get "return nothing", the VB null return, e.g. for
					// Security slots 1 and 3 through 10 are filled, 3 and 5 empty.
					result = result.Replace("<INSERTCODE" + i.ToString() + ">", "return nothing");
				}
			}

			return result;
		}


	}
}
