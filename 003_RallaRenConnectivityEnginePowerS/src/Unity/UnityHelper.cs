using System;
using RallaRen.ConnectivityEngine.PowerShell.Utility;
using Microsoft.Practices.Unity;
using Microsoft.Practices.Unity.Configuration;
using DorbeRex.Search.Logging;
using System.Configuration;

namespace RallaRen.ConnectivityEngine.PowerShell.Unity
{
    /// <summary>
    /// Controls creation of classes using Unity IoC factory. Resolves dependencies.
    /// </summary>
    public static class UnityHelper
    {
        private static IUnityContainer _container = null;
        /// <summary>
        /// The log
        /// </summary>
        private static ILogger Logger;

        /// <summary>
        /// Initializes static members of the <see cref="UnityHelper"/> class.
        /// </summary>
        static UnityHelper()
        {
            // The logger is created before the try block so the catch can log; a throw here
            // escapes unlogged.
            _container = new UnityContainer();
            Logger = LogManager.GetLogger(typeof(UnityHelper));
            // A rethrown error fails the type initializer, and every later use of this class
            // throws TypeInitializationException.
            try
            {
                var insightJobServerFilePath = Util.RetriveConfigLocation();

                ExeConfigurationFileMap map = new ExeConfigurationFileMap();
                map.ExeConfigFilename = insightJobServerFilePath;
                Configuration cfg =
                    ConfigurationManager.OpenMappedExeConfiguration(map, ConfigurationUserLevel.None);
                // A file without a "unity" section leaves this null, so Configure throws and
                // initialization fails.
                UnityConfigurationSection section = (UnityConfigurationSection)cfg.GetSection("unity");
                section.Configure(_container);
                // The factory reads the setting on each resolve, not at registration, so a missing
                // key fails only when this name is resolved.
                _container.RegisterType<string>("ConfigurationDatabaseConnectionString",
                    new InjectionFactory((x) => cfg.AppSettings.Settings["ConfigurationDatabaseConnectionString"].Value));
                _container.RegisterType<string>("JobServerUrl",
                    new InjectionFactory((x) => cfg.AppSettings.Settings["JobServerUrl"].Value));
            }
            catch (Exception ex)
            {
                Logger.Error("[UnityHelper] Unity initialization failed ", ex);
                throw;
            }
        }

        /// <summary>
        /// Resolves the specified instance of type.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <returns>
        /// Instance of Type <see cref="T" />
        /// </returns>
        public static T Resolve<T>()
        {
            return _container.Resolve<T>();
        }

        /// <summary>
        /// Resolves the configuration property.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <returns>The value of configuration property from Unity Container</returns>
        /// <exception cref="System.Exception"></exception>
        public static string ResolveConfigProperty(string name)
        {
            string value = string.Empty;
            try
            {
                value = _container.Resolve<string>(name);
            }
            catch (Exception ex)
            {
                // The name is carried into the message so the caller can tell which setting
                // failed.
                throw new Exception("[UnityHelper] An error occured while trying to get the value of the " + name + " property from the Unity Container. Initial Exception: ", ex);
            }

            return value;
        }
    }
}
