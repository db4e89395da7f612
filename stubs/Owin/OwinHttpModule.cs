// Stand-in for the OWIN System.Web host (Microsoft.Owin.Host.SystemWeb, not served): registered as
// an HttpModule in a site's Web.config, it creates once per application the startup class the
// appSetting owin:appStartup names ("Namespace.Class, Assembly") and calls its
// Configuration(IAppBuilder), before the first request is handled.
using System;
using System.Configuration;
using System.Web;

namespace Owin
{
    public class OwinHttpModule : IHttpModule
    {
        private static readonly object Sync = new object();
        private static bool _started;

        public void Init(HttpApplication context)
        {
            lock (Sync)
            {
                if (_started)
                    return;
                var name = ConfigurationManager.AppSettings["owin:appStartup"];
                if (string.IsNullOrEmpty(name))
                    throw new ConfigurationErrorsException("The appSetting owin:appStartup names no startup class.");
                var startupType = Type.GetType(name, true);
                var configuration = startupType.GetMethod("Configuration", new[] { typeof(IAppBuilder) });
                if (configuration == null)
                    throw new MissingMethodException(startupType.FullName, "Configuration(IAppBuilder)");
                configuration.Invoke(configuration.IsStatic ? null : Activator.CreateInstance(startupType), new object[] { new AppBuilder() });
                _started = true;
            }
        }

        public void Dispose()
        {
        }
    }
}
