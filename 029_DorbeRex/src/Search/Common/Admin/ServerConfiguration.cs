/*
 * Finds the installation directory from a value named "Install" under a local-machine registry
 * key. When that read fails it falls back to a path derived from the application's base directory.
 * It appends "Plugins" to the result to give the plugin base directory.
 */
using System;
using System.IO;
using Microsoft.Win32;
using DorbeRex.Search.Logging;

namespace DorbeRex.Search.Common.Admin {
    public class ServerConfiguration : IServerConfiguration {
        private static ILogger _logger = LogManager.GetLogger(typeof(ServerConfiguration));

        public string GetInstallDir() {
            try {
                // OS sensitive!
                string keyName = @"SOFTWARE\Rennetec RallaRen\Connectivity Hub";

                // A missing key or value yields null and then a NullReferenceException, which the
                // catch turns into the fallback path.
                using (var key = Registry.LocalMachine.OpenSubKey(keyName))
                    return key.GetValue("Install").ToString();
            }
            catch (Exception ex) {
                // This happens when we install plugins locally on the dev machine.
                _logger.Debug("Could not retrieve installation path from registry, using development machine directory structure. Error details: ", ex);
                string path1 = AppDomain.CurrentDomain.BaseDirectory;
                // BaseDirectory normally ends with a separator, so "C:\app\bin\" becomes
                // "C:\app\bin" and then "C:\app".
                return Path.GetDirectoryName(Path.GetDirectoryName(path1));
            }
        }

        public string GetPluginsBaseDir() {
            var installDir = this.GetInstallDir();
            return Path.Combine(installDir, "Plugins");
        }
        
    }
}
