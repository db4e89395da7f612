using Microsoft.Practices.Unity.WebApi;
using System.Net.Http;
using System.Web.Http;
using System.Web.Http.Dependencies;

[assembly: WebActivatorEx.PreApplicationStartMethod(typeof(RallaRen.Search.WebApp.UnityWebApiActivator), nameof(RallaRen.Search.WebApp.UnityWebApiActivator.Start))]
[assembly: WebActivatorEx.ApplicationShutdownMethodAttribute(typeof(RallaRen.Search.WebApp.UnityWebApiActivator), nameof(RallaRen.Search.WebApp.UnityWebApiActivator.Shutdown))]

namespace RallaRen.Search.WebApp
{
    /// <summary>Provides the bootstrapping for integrating Unity with WebApi when it is hosted in ASP.NET</summary>
    public static class UnityWebApiActivator
    {
        /// <summary>Integrates Unity when the application starts.</summary>
        public static void Start() 
        {
            // Runs before application start, so Web API controllers are resolved from the Unity
            // container from the first request.
            var resolver = new UnityDependencyResolver(UnityConfig.GetConfiguredContainer());

            GlobalConfiguration.Configuration.DependencyResolver = resolver;
        }

        /// <summary>Disposes the Unity container when the application is shut down.</summary>
        public static void Shutdown()
        {
            // Shutdown disposes the same lazily built container; if Start never ran, this call
            // builds one only to dispose it.
            var container = UnityConfig.GetConfiguredContainer();
            container.Dispose();
        }
    }
}
