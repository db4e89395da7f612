/*
 * Loads plugin assemblies that the runtime cannot find by itself. Initialize subscribes the
 * resolver to AppDomain.AssemblyResolve once and sets up the logger and ServerConfiguration it
 * relies on, so it must run before any failed load reaches the handler. The handler skips resource
 * and XmlSerializers requests and reuses an already loaded assembly with the same full name.
 * Otherwise it searches the plugins directory tree for a matching file name and loads the first
 * candidate whose full assembly name matches exactly.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;

using DorbeRex.Search.Logging;

namespace DorbeRex.Search.Common.Admin {
    public static class PluginAssemblyResolver {
        private static readonly object _syncRoot = new object();
        private static bool _isInitialized;
        private static ILogger _logger;
        private static IServerConfiguration _globalConfiguration;
        public static void Initialize() {
            // The lock and the flag together keep concurrent or repeated calls from subscribing
            // the handler twice.
            lock (_syncRoot) {
                if (_isInitialized)
                    return;

                _logger = LogManager.GetLogger(typeof(PluginAssemblyResolver));
                _globalConfiguration = new ServerConfiguration();                
                AppDomain.CurrentDomain.AssemblyResolve += CurrentDomain_AssemblyResolve;
                _isInitialized = true;
            }
        }

        private static Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args) {
            if (args.Name.Contains(".resources"))
                return null;

            if (args.Name.Contains("XmlSerializers"))
                return null;

            var assembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.FullName == args.Name);
            if (assembly != null)
                return assembly;

            var sw = new Stopwatch();
            string assemblyFilename = args.Name.Split(',')[0] + ".dll".ToLower();
            sw.Start();

            var pluginsDir = _globalConfiguration.GetPluginsBaseDir();
            
            var paths = new DirectoryInfo(pluginsDir)
                .EnumerateFiles(assemblyFilename, SearchOption.AllDirectories)
                .Select(x => x.FullName)
                .ToArray();

            _logger.Debug("Found {0} versions of the {1} dll in the Plugins folder and its subfolders.", paths.Count(), assemblyFilename);
            if (paths == null || paths.Count() == 0)
                return null;

            var path = string.Empty;
            foreach(string candidate in paths) {
                // Full-name equality requires the same version, culture and public key token, so a
                // copy with a different version is skipped.
                if(AssemblyName.GetAssemblyName(candidate).FullName == args.Name) {
                    path = candidate;
                    break;
                }
            }

            // If no candidate matched, path is still empty, so LoadFrom throws and the catch logs
            // the error and returns null.
            try {
                var resolvedAssembly = Assembly.LoadFrom(path);
                sw.Stop();

                _logger.Debug("Successfully loaded assembly '{0}'. Took {1} milliseconds", args.Name,
                    sw.ElapsedMilliseconds);
                return resolvedAssembly;
            }
            catch (Exception ex) {
                _logger.Error("Could not load assembly '{0}'. Error details: {1}.", path, ex);
                return null;
            }
        }
    }
}
