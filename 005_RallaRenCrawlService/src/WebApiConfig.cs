using System.Web.Http;

namespace RallaRen.CrawlService
{
    /// <summary>
    /// Web API configuration of the crawl service, called by Startup through
    /// GlobalConfiguration.Configure.
    /// </summary>
    public static class WebApiConfig
    {
        /// <summary>
        /// CrawlApiController's actions are reached by name, as the job engine calls them:
        /// api/crawlapi/ping and api/crawlapi/processitem (JobMonitoringThread.CrawlServiceUrl).
        /// </summary>
        public static void Register(HttpConfiguration config)
        {
            config.MapHttpAttributeRoutes();

            config.Routes.MapHttpRoute(
                name: "DefaultApi",
                routeTemplate: "api/{controller}/{action}/{id}",
                defaults: new { id = RouteParameter.Optional });
        }
    }
}
