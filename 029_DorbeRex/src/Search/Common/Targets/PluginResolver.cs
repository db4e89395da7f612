/*
 * Finds target plugins by reading JSON manifest files under the configured plugins directory into
 * ManifestModel records. The constructor runs PluginAssemblyResolver.Initialize before any Load.
 * Load scans the directory tree and skips manifests that fail to read or parse.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Newtonsoft.Json;
using DorbeRex.Search.Common.Admin;
using DorbeRex.Search.Logging;

namespace DorbeRex.Search.Common.Targets
{
    public class ManifestModel
    {
        public string Title { get; set; }
        public string Class { get; set; }
        public string Assembly { get; set; }
        /// <summary>
        /// Builds a "Class, Assembly" type name: for example, Class "A.B" and Assembly "A" give
        /// "A.B, A".
        /// </summary>
        public string Handler { get { return Class + ", " + Assembly; } }
    }
    
    public class TargetPluginResolver : IPluginResolver
    {
        private static readonly ILogger _logger = LogManager.GetLogger(typeof(TargetPluginResolver));
        /// <summary>
        /// Static, so every resolver instance reads the same configuration object.
        /// </summary>
        private static IServerConfiguration _globalConfiguration = new ServerConfiguration();

        public TargetPluginResolver()
        {
            PluginAssemblyResolver.Initialize();
        }

        public IEnumerable<ManifestModel> Load()
        {
            List<ManifestModel> list = new List<ManifestModel>();

            string baseDir = _globalConfiguration.GetPluginsBaseDir();
            // This call sits outside the try, so a missing or unreadable base directory makes Load
            // throw instead of returning an empty list.
            var matchingfiles = Directory.GetFiles(baseDir, "*.manifest", SearchOption.AllDirectories);

            foreach (var file in matchingfiles)
            {
                try
                {
                    using (var reader = new StreamReader(file))
                    {
                        String jsonString = reader.ReadToEnd();
                        list.Add(JsonConvert.DeserializeObject<ManifestModel>(jsonString));
                    }
                }
                catch (Exception er)
                {
                    _logger.Error(
                        "Unhandled exception during processing manifest file '{0}', skipping the manifest. Error details: {1}.",
                        file, er);
                }
            }

            return list;
        }
    }
}
