/*
 * Configures the OWIN-hosted service: it loads logging settings from Logging.config under the
 * application root, writes logs to ~/Logs, logs a start message, then registers the Web API
 * configuration.
 */
using System.Web.Http;
using Owin;
using DorbeRex.Search.Logging;

namespace RallaRen.CrawlService
{
    /// <summary>
    /// OWIN startup class
    /// </summary>
    public class Startup
    {
        /// <summary>
        /// Configures the application.
        /// </summary>
        /// <param name="app">The application.</param>
        public void Configuration(IAppBuilder app)
        {
            LogManager.Reconfigure(System.Web.Hosting.HostingEnvironment.MapPath("~/Logging.config"),
                                   System.Web.Hosting.HostingEnvironment.MapPath("~/Logs"), false);

            var logger = LogManager.GetLogger(typeof(Startup));
            logger.Info("Crawl service is started " + System.Web.Hosting.HostingEnvironment.MapPath("~/Logging.config"));

            // Logging is set up before Web API registration, so messages written during
            // registration are logged.
            GlobalConfiguration.Configure(WebApiConfig.Register);
        }
    }
}
