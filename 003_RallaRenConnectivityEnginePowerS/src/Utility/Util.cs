/*
 * Finds the install folder, from a registry value or else from this assembly's own location, and
 * points the logger at the config file and log folder under it.
 */
using System.IO;
using System.Reflection;
using DorbeRex.Search.Logging;

namespace RallaRen.ConnectivityEngine.PowerShell.Utility
{
    public static class Util
    {
        public static string InstallRegistryPath = @"SOFTWARE\Wow6432Node\Upland RallaRen\Connectivity Hub";

        public static string RetriveInstallLocation()
        {
            try
            {
                // If the key or its Install value is missing, this line throws and the catch
                // supplies the fallback.
                using (Microsoft.Win32.RegistryKey regKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(InstallRegistryPath))
                {
                    return regKey.GetValue("Install").ToString();
                }
            }
            catch
            {
                string location = Assembly.GetExecutingAssembly().Location;
                // This climbs three levels up from the assembly file: Root\Modules\Sub\a.dll gives
                // Root, the folder that holds Modules.
                string path = Path.GetDirectoryName(Path.GetDirectoryName(Path.GetDirectoryName(location)));
                return path;
            }
        }

        public static string RetriveConfigLocation()
        {
            string path = RetriveInstallLocation();
            return Path.Combine(path, @"Admin Site\web.config");
        }

        public static void ConfigureLogger()
        {
            string location = Util.RetriveInstallLocation();
            LogManager.Reconfigure(Path.Combine(location, @"Modules\Logging.config"), Path.Combine(location, @"Modules\Logs"), false);
        }
    }
}
