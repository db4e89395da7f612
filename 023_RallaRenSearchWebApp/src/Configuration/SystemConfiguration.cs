using System.Configuration;
using System.Web.Configuration;
using System.Web.Hosting;
using DorbeRex.Search.DataAccess;

namespace RallaRen.Search.WebApp.Configuration
{
    /// <summary>
    /// The web application's own settings (appSettings of its Web.config).
    /// </summary>
    public interface ISystemConfiguration : ISystemBaseConfiguration
    {
        string ConfigurationDatabaseConnectionString { get; }

        string GetRedirectUrl(string resourceKey);
    }

    /// <summary>
    /// Reads the settings from appSettings; ConfigureLocalJobService stores the (encrypted)
    /// configuration database connection string there, so the site keeps using it after a restart.
    /// </summary>
    public class SystemConfiguration : ISystemConfiguration
    {
        public string ConfigurationDatabaseConnectionString => ConfigurationManager.AppSettings["ConfigurationDatabaseConnectionString"];

        /// <summary>
        /// The redirect targets are the appSettings named "Redirect." followed by the key.
        /// </summary>
        public string GetRedirectUrl(string resourceKey)
        {
            return ConfigurationManager.AppSettings["Redirect." + resourceKey];
        }

        public void ConfigureLocalJobService(string connectionString, out bool serviceIsRegistered)
        {
            var config = WebConfigurationManager.OpenWebConfiguration(HostingEnvironment.ApplicationVirtualPath ?? "~");
            config.AppSettings.Settings.Remove("ConfigurationDatabaseConnectionString");
            config.AppSettings.Settings.Add("ConfigurationDatabaseConnectionString", connectionString);
            config.Save(ConfigurationSaveMode.Modified);
            ConfigurationManager.RefreshSection("appSettings");
            serviceIsRegistered = true;
        }
    }

    /// <summary>
    /// Registers this server's job service in the farm of the configuration database.
    /// </summary>
    public class ConfigurationJobFactory : IConfigurationJobFactory
    {
        public ISystemBaseConfiguration CreateLocalConfigurationJob(IFarmServerService jobServiceService)
        {
            return new LocalJobServiceConfiguration(jobServiceService);
        }

        private class LocalJobServiceConfiguration : ISystemBaseConfiguration
        {
            private readonly IFarmServerService _farmServerService;

            public LocalJobServiceConfiguration(IFarmServerService farmServerService)
            {
                _farmServerService = farmServerService;
            }

            /// <summary>
            /// The job service is this site's server, named by the appSetting JobServerUrl.
            /// </summary>
            public void ConfigureLocalJobService(string connectionString, out bool serviceIsRegistered)
            {
                _farmServerService.RegisterService(ConfigurationManager.AppSettings["JobServerUrl"]);
                serviceIsRegistered = true;
            }
        }
    }
}
