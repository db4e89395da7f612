/*
 * Builds a single Unity container lazily, from the application configuration plus two named string
 * entries.
 */
using System;
using Microsoft.Practices.Unity;
using Microsoft.Practices.Unity.Configuration;
using RallaRen.Search.WebApp.Configuration;
using RallaRen.Search.WebApp.Util;

namespace RallaRen.Search.WebApp
{
    public class UnityConfig
    {
        /// <summary>
        /// In its default mode, Lazy builds the container once on first access even when threads
        /// race, and all callers then share that instance.
        /// </summary>
        private static Lazy<IUnityContainer> _container = new Lazy<IUnityContainer>( () =>
        {

            var container = new UnityContainer();
            RegisterTypes(container);
            return container;
        });


        public static IUnityContainer GetConfiguredContainer()
        {
            return _container.Value;
        }



        public static void RegisterTypes(IUnityContainer container)
        {
            container.LoadConfiguration();

            // Both strings are read from ISystemConfiguration at resolve time, so that interface
            // must already be resolvable from the container.
            container.RegisterType<string>("ConfigurationDatabaseConnectionString", new InjectionFactory(x => x.Resolve<RallaRen.Search.WebApp.Configuration.ISystemConfiguration>().ConfigurationDatabaseConnectionString));
            container.RegisterType<string>("JobServerUrl", new InjectionFactory(x => x.Resolve<RallaRen.Search.WebApp.Configuration.ISystemConfiguration>().JobServerUrl));
        }
    }
}
