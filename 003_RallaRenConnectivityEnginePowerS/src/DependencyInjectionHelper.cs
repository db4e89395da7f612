/*
 * Builds a service provider once per application domain and stores it in
 * ConnectivityHubServiceProvider.Instance. The provider creates a SecuredDalServiceFactory from
 * the ConfigurationDatabaseConnectionString app setting of the config file named by
 * Util.RetriveConfigLocation.
 */
using System.Configuration;
using Microsoft.Extensions.DependencyInjection;
using DorbeRex.Search.DataAccess;
using DorbeRex.Search.DataAccess.Providers;
using DorbeRex.Toolkit.Common;

namespace RallaRen.ConnectivityEngine.PowerShell
{
  class DependencyInjectionHelper
  {
    static DependencyInjectionHelper()
    {
      var configFile = Utility.Util.RetriveConfigLocation();
      ExeConfigurationFileMap fileMap = new ExeConfigurationFileMap { ExeConfigFilename = configFile };
      System.Configuration.Configuration configuration = System.Configuration.ConfigurationManager.OpenMappedExeConfiguration(fileMap, ConfigurationUserLevel.None);
      // Transient, so each Resolve of IDalServiceFactory builds a new factory.
      var services = new ServiceCollection()
          .AddTransient<IDalServiceFactory>(sp => new SecuredDalServiceFactory(configuration.AppSettings.Settings["ConfigurationDatabaseConnectionString"].Value));
      ConnectivityHubServiceProvider.Instance = services.BuildServiceProvider();
    }

    public static T Resolve<T>()
    {
      // GetRequiredService throws instead of returning null when T is not registered.
      return ConnectivityHubServiceProvider.Instance.GetRequiredService<T>();
    }
  }
}
