/*
 * Builds security script mappings from resources embedded in the connector's assembly. Each
 * resource whose name contains "Security-Script" becomes one mapping. Its target directory,
 * principal type and minimum version come from dash-separated parts of the resource name, and its
 * script text is the resource content, XML-escaped. When no resource matches, the result is null
 * rather than an empty list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security;
using DorbeRex.Search.Service.Interfaces.Attributes;

namespace DorbeRex.Search.Service.Interfaces.Common
{
    internal class SecurityScriptsLoader
    {
        private readonly Type _connectorType;

        public SecurityScriptsLoader(Type connectorType)
        {
            this._connectorType = connectorType;
        }

        public List<SecurityScriptMapping> BuildDefaultSecurityScripts()
        {
            // The match is case-sensitive and may occur anywhere in the resource name.
            var scriptResources = _connectorType.Assembly.GetManifestResourceNames().Where(x => x.Contains("Security-Script"));
            if (scriptResources is null || !scriptResources.Any())
            {
                return null;
            }

            var mappings = new List<SecurityScriptMapping>();
            foreach (var script in scriptResources)
            {
                mappings.Add(TranslateScriptFileToSecurityScriptMapping(script));
            }
            if (!mappings.Any())
            {
                return null;
            }

            return mappings;
        }

        private SecurityScriptMapping TranslateScriptFileToSecurityScriptMapping(string resource)
        {
            var mapping = new SecurityScriptMapping();
            // Any failure, such as a name with fewer than four dash-separated parts, makes this
            // method return null instead of throwing.
            try
            {
                //- Resource isn't nested in any directories, so getting to the values we want
                var PSFileNameParts = resource.Split('-');
                //Target directory
                Enum.TryParse(PSFileNameParts[2], true, out SecurityScriptMapping.TargetDirectoryType direcoryType);
                //Principal Type
                Enum.TryParse(PSFileNameParts[3], true, out SecurityScriptMapping.PrincipalType principalType);

                var resourceLowered = resource.ToLower();

                //Minimum Connector Version
                var indexOfStart = resourceLowered.LastIndexOf("-") + 1;
                // The text after the last dash is the version. For "X.Security-Script-A-B-3.1",
                // parts 2 and 3 are "A" and "B" and the version is 3.1; a tail that does not parse
                // gives 2.0. An enum part that fails to parse stays at its default value.
                if (!Version.TryParse(resourceLowered.Substring(indexOfStart, resourceLowered.Length - indexOfStart), out Version version))
                {
                    version = new Version(2, 0);
                }
                
                string scriptContent;

                using (var stream = _connectorType.Assembly.GetManifestResourceStream(resource))
                using (var streamReader = new StreamReader(stream))
                {
                    // SecurityElement.Escape replaces <, >, &, quotes and apostrophes with XML
                    // entities.
                    scriptContent = SecurityElement.Escape(streamReader.ReadToEnd());
                }

                mapping.LibraryMinVersion = version.ToString();
                mapping.TargetDirectory = direcoryType;
                mapping.Entity = principalType;
                mapping.Script = scriptContent;
            }
            catch
            {
                return null;
            }

            return mapping;
        }
    }
}
