using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net.Http.Formatting;
using System.Reflection;
using System.Web.Http;
using System.Web.Http.Dependencies;
using System.Web.Http.Dispatcher;
using System.Web.Http.ExceptionHandling;
using System.Web.Http.ModelBinding;
using System.Web.Http.Filters;
using RallaRen.Licensing.Shared;
using RallaRen.Search.Jobs;
using RallaRen.Search.Jobs.Quartz.Client;
using RallaRen.Search.WebApp.Configuration;
using RallaRen.Search.WebApp.Providers;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;
using RallaRen.Search.Common;
using DorbeRex.Search.Admin;
using Microsoft.AspNet.OData.Extensions;
using DorbeRex.Search.Common.Admin;
using DorbeRex.Search.Common;
using DorbeRex.Search.DataAccess;
using DorbeRex.Search.DataAccess.Providers;
using DorbeRex.Search.DataAccess.DbImpl;
using DorbeRex.Search.Logging;
using DorbeRex.Toolkit.Common;
using Microsoft.OData;
using Microsoft.OData.UriParser;
using Microsoft.Extensions.DependencyInjection;
using RallaRen.Search.JobFramework.BackgroundTasks;
using RallaRen.Search.Security;

namespace RallaRen.Search.WebApp
{
    public static class WebApiConfig
    {
        /// <summary>
        /// Order matters: the assembly resolver is replaced before any controller discovery, and DI
        /// is built before the OData container is configured.
        /// </summary>
        public static void Register(HttpConfiguration config)
        {
            // Remove IIS assembly resolver
            config.Services.Replace(typeof(IAssembliesResolver), new OptimizedAssemblyResolver());

            ConfigureDependencyInjection(config);

            config.EnableDependencyInjection(builder =>
            {
                // Makes OData paths and query options match entity and property names without
                // regard to case.
                builder.AddService<ODataUriResolver>(Microsoft.OData.ServiceLifetime.Singleton, sp =>
                    new CaseInsensitiveResolver());
            });

            GlobalConfiguration.Configuration.Filters.Add(new RallaRen.Search.WebApp.Configuration.LoggingContextActionFilterAttribute());
            GlobalConfiguration.Configuration.Filters.Add(new RallaRen.Search.WebApp.Configuration.PrettyPrintFilterAttribute());
            

            // Camel-cases property names but leaves dictionary keys as written, and also renames
            // properties that have an explicit JSON name.
            config.Formatters.JsonFormatter.SerializerSettings.ContractResolver = new CamelCaseExceptDictionaryResolver();
            // Null properties are left out of responses, so clients must treat a missing property
            // as null.
            config.Formatters.JsonFormatter.SerializerSettings.NullValueHandling = NullValueHandling.Ignore;
            config.Formatters.JsonFormatter.UseDataContractJsonSerializer = false;
            config.Formatters.JsonFormatter.SerializerSettings.Converters.Add(new StringEnumConverter());
            // Dates without an offset are read as UTC instead of local time.
            config.Formatters.JsonFormatter.SerializerSettings.Converters.Add(new IsoDateTimeConverter { DateTimeStyles = DateTimeStyles.AssumeUniversal });
            config.Formatters.JsonFormatter.SerializerSettings.TraceWriter = new NewtonsoftJsonTraceWriter();

            config.MapHttpAttributeRoutes();
            config.AddODataQueryFilter();
            // MaxTop(null) puts no upper limit on $top, so a client can request any number of
            // rows.
            config.Select().Expand().Filter().OrderBy().MaxTop(null).Count();

            config.Routes.MapHttpRoute(
                name: "DefaultApi",
                routeTemplate: "api/{controller}/{id}",
                defaults: new { id = RouteParameter.Optional }
            );
        }

        /// <summary>
        /// Builds the root service provider shared by the controller activator and the Web API
        /// dependency resolver.
        /// </summary>
        private static void ConfigureDependencyInjection(HttpConfiguration config)
        {
            var services = new ServiceCollection()
                .AddSingleton<IHttpControllerActivator, HttpControllerActivator>()
                .AddTransient<IDalServiceFactory>(sp =>
                    new SecuredDalServiceFactory(System.Configuration.ConfigurationManager.AppSettings["ConfigurationDatabaseConnectionString"]))
                .AddTransient<ISystemConfiguration, SystemConfiguration>()
                .AddTransient<ITaskFactory, TaskFactory>()
                .AddTransient<IDatabaseManager, DatabaseManager>()  
                .AddTransient<IServerConfiguration, ServerConfiguration>()
                
                // Job Engine Services
                .AddTransient<IConfigurationJobFactory, ConfigurationJobFactory>()
                .AddTransient<IJobEngine, RemoteJobEngine>()

                // HTTP Services
                .AddTransient<IContentNegotiator>(sp => new JsonContentNegotiator(config.Formatters.JsonFormatter))
                .AddTransient<IExceptionHandler, GenericExceptionHandler>()

                // Audit Log Services
                .AddSingleton<IConnectionStringProvider, RuntimeAuditLogConnectionStringProvider>()
                .AddTransient<IAuditLogService>(sp =>
                {
                    // Reads the audit log connection string on every resolution, from the
                    // singleton provider.
                    var csProvider = (IConnectionStringProvider)sp.GetService(typeof(IConnectionStringProvider));

                    return new DbAuditLogService(csProvider.GetAuditLogConnectionString());
                })
                ;
            

            ((IEnumerable<Type>)Assembly.GetExecutingAssembly().GetTypes())
                .Where(type => type.Namespace == "RallaRen.Search.WebApp.Controllers" && type.Name.EndsWith("Controller"))
                .ForEach(type => services.AddTransient(type));

            ConnectivityHubServiceProvider.Instance = services.BuildServiceProvider();
            config.DependencyResolver = new DependencyResolver();
        }

        internal class CamelCaseExceptDictionaryResolver : CamelCasePropertyNamesContractResolver
        {
            internal CamelCaseExceptDictionaryResolver()
                : base()
            {
                // ProcessDictionaryKeys false keeps dictionary keys unchanged;
                // OverrideSpecifiedNames true also camel-cases names set by attributes.
                NamingStrategy = new CamelCaseNamingStrategy()
                {
                    ProcessDictionaryKeys = false,
                    OverrideSpecifiedNames = true
                };
            }
        }
    }

    public class CaseInsensitiveResolver : ODataUriResolver
    {
        private bool _enableCaseInsensitive = true;

        public override bool EnableCaseInsensitive
        {
            get => _enableCaseInsensitive;
            set => _enableCaseInsensitive = value;
        }
    }

    public class NewtonsoftJsonTraceWriter : ITraceWriter
    {
        private static readonly ILogger _logger = LogManager.GetLogger(typeof(NewtonsoftJsonTraceWriter));

        /// <summary>
        /// Maps the logger's enabled level to a Json.NET trace level, so Json.NET skips building
        /// messages the logger would drop.
        /// </summary>
        public TraceLevel LevelFilter
        {
            get
            {
                if (_logger.IsTraceEnabled || _logger.IsDebugEnabled)
                {
                    return TraceLevel.Verbose;
                }
                else if (_logger.IsInfoEnabled)
                {
                    return TraceLevel.Info;
                }
                else if (_logger.IsWarnEnabled)
                {
                    return TraceLevel.Warning;
                }
                else if (_logger.IsErrorEnabled)
                {
                    return TraceLevel.Error;
                }
                else
                {
                    return TraceLevel.Off;
                }
            }
        }

        public void Trace(TraceLevel level, string message, Exception ex)
        {
            switch (level)
            {
                case TraceLevel.Verbose:
                    // Json.NET's Verbose level goes to Debug, matching how LevelFilter treats
                    // Trace and Debug together.
                    _logger.Debug(message, ex);
                    break;

                case TraceLevel.Info:
                    _logger.Info(message, ex);
                    break;

                case TraceLevel.Warning:
                    _logger.Warn(message, ex);
                    break;

                case TraceLevel.Error:
                    _logger.Error(message, ex);
                    break;

                default:
                    break;
            }
        }
    }

    /// <summary>
    /// Limits controller discovery to the two listed assemblies; controllers in any other assembly
    /// are not found.
    /// </summary>
    public class OptimizedAssemblyResolver : DefaultAssembliesResolver
    {
        public override ICollection<Assembly> GetAssemblies()
        {
            string[] assembliesToInclude = new string[]
            {
                "RallaRen.Search.WebApp",
                "DorbeRex.Search.DataAccess"
            };

            ICollection<Assembly> baseAssemblies = base.GetAssemblies();

            // Filter assemblies to only include those needed for our controllers
            baseAssemblies = baseAssemblies
                .Where(assembly => assembliesToInclude.Contains(assembly.GetName().Name))
                .ToList();

            return baseAssemblies;
        }
    }

    /// <summary>
    /// Every scope is this same object, so no per-request scope exists and Dispose releases
    /// nothing.
    /// </summary>
    public class DependencyResolver : IDependencyResolver
    {
        public IDependencyScope BeginScope()
        {
            return this;
        }

        public void Dispose()
        {
            
        }

        public object GetService(Type serviceType)
        {
            return ConnectivityHubServiceProvider.Instance.GetService(serviceType);
        }

        public IEnumerable<object> GetServices(Type serviceType)
        {
            // Always empty, so Web API only uses its defaults for multi-service lookups.
            return new List<object>();
        }
    }

    public class WebApiApplication : System.Web.HttpApplication
    {
        private static ILogger _logger;
        protected void Application_Start()
        {
            // Logging is configured first so the startup messages below are written.
            LogManager.Reconfigure(Server.MapPath("~/Logging.config"), Server.MapPath("~/Logs"), false);
            _logger = LogManager.GetLogger(typeof(WebApiApplication));

            _logger.Debug("Web application started.");
            _logger.Debug("ApplicationBase: '{0}'.", AppDomain.CurrentDomain.SetupInformation.ApplicationBase);

            // Runs before Web API configuration, which loads and reflects over assemblies.
            PluginAssemblyResolver.Initialize();

            GlobalConfiguration.Configure(WebApiConfig.Register);

            if (!PasswordEncryption.IsConfigured)
                _logger.Warn("Encryption is not enabled. Please, check the official documentation to learn how to protect your secrets inside the application.");

            _logger.Debug("Web application configured.");
        }
        
        protected void Application_Error(object sender, EventArgs e)
        {
            if (_logger != null)
            {
                _logger.Error("Unhandled application level exception caught, returning error to the client.", Server.GetLastError());
            }
        }
    }

    public class HttpControllerActivator : IHttpControllerActivator
    {
        public System.Web.Http.Controllers.IHttpController Create(System.Net.Http.HttpRequestMessage request, System.Web.Http.Controllers.HttpControllerDescriptor controllerDescriptor, Type controllerType)
        {
            // Controllers come only from the root provider; a type that was not registered returns
            // null.
            return (System.Web.Http.Controllers.IHttpController)ConnectivityHubServiceProvider.Instance.GetService(controllerType);
        }
    }
}
