using AutoMapper;
using RallaRen.Search.WebApp.Controllers.Common;
using RallaRen.Search.WebApp.Models;
using RallaRen.Search.WebApp.Util;
using DorbeRex.Search.Common.Crawl;
using DorbeRex.Search.Common.Targets;
using DorbeRex.Search.DataAccess;
using DorbeRex.Search.Logging;
using DorbeRex.Toolkit.Common.Crawl;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Web.Http;
using AssemblyLoadException = DorbeRex.Search.Common.Crawl.AssemblyLoadException;

namespace RallaRen.Search.WebApp.Controllers
{
    /// <summary>
    /// The Targets API controller.
    /// </summary>
    [RoutePrefix("api/targets")]
    public class TargetsController : ControllerBase2<DestinationItem>
    {
        /// <summary>
        /// Shared by all instances; used for the assembly-load warning and the plugin enumeration
        /// timing.
        /// </summary>
        private static readonly ILogger _logger = LogManager.GetLogger(typeof(TargetsController));
        private readonly IAuditLogService _auditLogService;
        private readonly IMapper _mapper;
        private readonly IDalServiceFactory _dalServiceFactory;
        private readonly PasswordObfuscator<DestinationItem> _targetPasswordObfuscator;

        /// <summary>
        /// Initializes a new instance of the <see cref="TargetsController" /> class.
        /// </summary>
        /// <param name="dalServiceFactory">The target factory.</param>
        /// <param name="auditLogService">The audit log service.</param>
        public TargetsController(IDalServiceFactory dalServiceFactory, IAuditLogService auditLogService) : base(() => dalServiceFactory.GetDestinationService(), auditLogService, dalServiceFactory)
        {
            _auditLogService = auditLogService;

            // The map skips Id, so a mapped TargetModel does not take its Id from the source item.
            var mapperConfig = new MapperConfiguration(cfg =>
                                                        {
            cfg.CreateMap<DestinationItem, WebApp.Models.TargetModel>()
                .ForMember(x => x.Id, opt => opt.Ignore());
            });
            _mapper = mapperConfig.CreateMapper();

            _dalServiceFactory = dalServiceFactory;

            // The lookup lambda loads the stored destination by the item's Id, and
            // TargetSystemAuthData is the only object handed to the helper.
            _targetPasswordObfuscator = new PasswordObfuscator<DestinationItem>(x => new object[] { x.TargetSystemAuthData }, x => _dalServiceFactory.GetDestinationService().Get(x.Id));
        }

        /// <summary>
        /// Builds a plugin instance from the handler name, trimmed of surrounding spaces, with both
        /// other factory arguments null, and wraps its discovery info; a null handler throws at
        /// Trim.
        /// </summary>
        private TargetModel GetDestinationModel(string handler)
        {
            var pluginDescription = new DestinationFactory().Create(handler.Trim(), null, null);
            var pluginDiscoveryInformation = pluginDescription.GetDiscoveryInfo();

            return new TargetModel(pluginDiscoveryInformation);
        }

        protected override DestinationItem CreateModel(DestinationItem item)
        {
            var model = _mapper.Map<TargetModel>(item);

            // Only AssemblyLoadException is caught below; any other exception from the plugin
            // factory or GetDiscoveryInfo propagates out of CreateModel.
            try
            {
                TargetModel defaultModel = GetDestinationModel(item.Handler);
                // Plugin defaults replace whatever these three properties held after mapping from
                // the stored item.
                model.CustomParameters = defaultModel.CustomParameters;
                model.Login = defaultModel.Login;
                model.SecurityModelList = defaultModel.SecurityModelList;
            }
            catch (AssemblyLoadException ex)
            {
                var message = string.Format("Could not load assembly '{0}'", item.Handler);
                _logger.Warn(message, ex);
                // Alerts carries the message back to the caller instead of failing, so one
                // unloadable plugin does not stop GetAll from listing the rest.
                model.Alerts = message;
            }

            // Masked after the try block, so the password is masked even when the plugin fails to
            // load.
            _targetPasswordObfuscator.Obfuscate(model);
            // Runs once per returned model, and each run calls GetAll on the content service, so
            // listing N targets reads the content list N times.
            PostProcessModel(model);
            return model;
        }

        /// <summary>
        /// Gets all targets.
        /// </summary>
        /// <returns>The list of targets.</returns>
        [HttpGet]
        [Route("")]
        public IReadOnlyCollection<TargetModel> GetAll()
        {
            // Sorting happens in memory after GetAll and ignores case, so "alpha" sorts before
            // "Beta"; the cast back to TargetModel relies on CreateModel returning one.
            var destinations = _dalServiceFactory.GetDestinationService().GetAll()
                .OrderBy(x => x.Title, System.StringComparer.OrdinalIgnoreCase)
                .Select(x => (TargetModel)CreateModel(x))
                .ToList();

            foreach (var d in destinations)
            {
                // DateTime.ToLocalTime treats an Unspecified value as UTC, so stored times are
                // shifted into the server's local zone; null stays null.
                if (d.LastSynchronized != null)
                    d.LastSynchronized = d.LastSynchronized.Value.ToLocalTime();
            }

            return destinations;
        }

        /// <summary>
        /// Gets a specific target connection.
        /// </summary>
        /// <param name="id">The identifier.</param>
        /// <returns>The target connection.</returns>
        [HttpGet]
        [Route("{id}")]
        public override DestinationItem Get(int id)
        {
            // Update calls this method too, so its audit before and after items also carry local
            // times.
            var targetConnection = base.Get(id);

            if (targetConnection.LastSynchronized != null)
                targetConnection.LastSynchronized = targetConnection.LastSynchronized.Value.ToLocalTime();

            return targetConnection;
        }

        /// <summary>
        /// Enumerates the available target plugins.
        /// </summary>
        /// <returns>The list of target plugins manifest.</returns>
        [HttpPost]
        [Route("actions/enumerate-plugins")]
        public IEnumerable<ManifestModel> EnumeratePlugins()
        {
            // Only the duration of Load is measured, and it is logged at Debug level.
            Stopwatch stopwatch = Stopwatch.StartNew();
            
            var availablePluginManifests = new TargetPluginResolver().Load();

            stopwatch.Stop();
            _logger.Debug("Enumeration of available plugins took {0}.", stopwatch.Elapsed);
            
            return availablePluginManifests;
        }

        /// <summary>
        /// Discovers the credential requirements to use with the specified target.
        /// </summary>
        /// <param name="request">The target handler to discover.</param>
        /// <returns>The discover response model.</returns>
        [HttpPost]
        [Route("actions/discover")]
        public DestinationItem Discover([FromBody] TargetDiscoverRequest request)
        {
            // Builds a model for a handler with no stored record; unlike CreateModel, an
            // AssemblyLoadException is not caught here.
            TargetModel model = GetDestinationModel(request.Handler);
            model.Handler = request.Handler; // This will handle older versions of the plugins which did not return the handler correctly (e.g. http vs http v4).
            PostProcessModel(model);
            return model;
        }

        /// <summary>
        /// Updates the target.
        /// </summary>
        /// <param name="id">The target identifier.</param>
        /// <param name="model">The target model.</param>
        /// <returns>The target model.</returns>
        [HttpPut]
        [Route("{id}")]
        public override DestinationItem Update(int id, DestinationItem model)
        {
            var currentDestination = Get(id);
            // Rejects a new model or one whose Id differs from the route, e.g. PUT api/targets/5
            // with Id 6, before anything is written.
            if (model.IsNew || model.Id != id)
            {
                throw new ArgumentException("The model passed must specify \"id\" field with value equal to the one provided in the URL.", nameof(model));
            }

            ValidateNoOfThreads(model);

            _targetPasswordObfuscator.Deobfuscate(model);
            EncryptPasswords(model);

            var resultModel = CreateModel(base.Update(id, model));

            // Re-read after saving so the audit entry compares two records loaded the same way.
            var newDestination = Get(id);

            LogAction(_auditLogService, currentDestination, newDestination, model, "Request logged because of a triggered update on a target.", true);

            return resultModel;
        }

        /// <summary>
        /// Creates a new target.
        /// </summary>
        /// <param name="model">The target model.</param>
        /// <returns>The target model.</returns>
        [HttpPost]
        [Route("")]
        public override DestinationItem Create([FromBody] DestinationItem model)
        {
            // Validation and encryption run before the try, so their exceptions pass through
            // untouched.
            ValidateNoOfThreads(model);
            EncryptPasswords(model);

            try
            {
                var result = base.Create(model);

                LogAction(_auditLogService, null, result, model, "Request logged because of a triggered create on a target.",
                            returnResultObject: false);

                _targetPasswordObfuscator.Obfuscate(result);
                return result;
            }
            catch (Microsoft.Data.SqlClient.SqlException ex)
            {
                // Matching is on the exact message text, CRLF included, so any differently worded
                // message falls to the bare rethrow, which keeps the original stack trace.
                if (ex.Message.Contains("String or binary data would be truncated.\r\nThe statement has been terminated"))
                    throw new Exception("Character limit for user input has been surpassed");
                else
                    throw;
            }
        }

        /// <summary>
        /// Deletes a specific target.
        /// </summary>
        /// <param name="id">The target idendifier.</param>
        [HttpDelete]
        [Route("{id}")]
        public virtual void Delete(int id)
        {
            try
            {
                // Unlike the SQL dataset connection controller, the entry is written before the
                // delete, so a delete that fails on the constraint below is still logged.
                LogAction(_auditLogService, null, null, id, "Request logged because of a triggered delete on a target.",
                                returnResultObject: false);

                base.Delete(id);
            }
            catch (Microsoft.Data.SqlClient.SqlException ex)
            {
                // Translates only the FK_ContentSource_DestinationId violation: deleting a target
                // that a content source still uses yields the message asking to delete the content
                // first.
                if (ex.Message.Contains("The DELETE statement conflicted with the REFERENCE constraint \"FK_ContentSource_DestinationId\""))
                    throw new Exception("Cannot delete the target because it is associated with a content source. Please delete the content first.");
                else
                    throw;
            }
        }

        /// <summary>
        /// Leaves the password alone when auth data is null or the password is null or empty, so an
        /// empty password is stored as empty rather than encrypted.
        /// </summary>
        private void EncryptPasswords(DestinationItem destinationItem)
        {
            if (destinationItem.TargetSystemAuthData != null && !String.IsNullOrEmpty(destinationItem.TargetSystemAuthData.Password))
            {
                destinationItem.TargetSystemAuthData.Password = PasswordEncryption.Encrypt(destinationItem.TargetSystemAuthData.Password);
            }
        }

        /// <summary>
        /// Appends to AvailableContentSources rather than replacing it, one Id and Title pair per
        /// content item in case-insensitive title order.
        /// </summary>
        private void PostProcessModel(TargetModel model)
        {
            IContentService<ContentItem> contentService = _dalServiceFactory.GetContentService();

            var contentItems = contentService.GetAll()
                .OrderBy(x => x.Title, System.StringComparer.OrdinalIgnoreCase)
                .ToList();
            foreach (ContentItem content in contentItems)
            {
                model.AvailableContentSources.Add(new ContentTitle() { Id = content.Id, Title = content.Title });
            }
        }

        /// <summary>
        /// Accepts 1 and above; 0 or a negative value throws ApplicationException before any
        /// password is encrypted or stored.
        /// </summary>
        private void ValidateNoOfThreads(DestinationItem model)
        {
            if (model.MaxSyncThreads < 1)
            {
                throw new System.ApplicationException("Maximum number of threads cannot be less than 1");
            }
        }
    }
}
