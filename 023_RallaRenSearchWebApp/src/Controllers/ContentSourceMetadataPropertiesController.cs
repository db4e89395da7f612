/*
 * Exposes HTTP endpoints for listing, reading, creating, updating and deleting the metadata
 * properties of one content source, plus actions that run as background tasks. Reads go through
 * the queryable base controller and are then enriched: properties linked to a built-in content
 * field get that field's current value, and items without target parameters get defaults chosen by
 * the destination's handler string. Updates of linked properties write the value into the content
 * record instead of the property row. Task actions register a task under a fresh Guid, start it,
 * write an audit entry (except the compatibility test) and return at once with the task still
 * running.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Http;
using AutoMapper;
using RallaRen.Search.JobFramework;
using RallaRen.Search.JobFramework.BackgroundTasks;
using RallaRen.Search.WebApp.Controllers.Common;
using RallaRen.Search.WebApp.Models;
using Microsoft.AspNet.OData;
using Microsoft.AspNet.OData.Query;
using DorbeRex.Search.Common;
using DorbeRex.Search.DataAccess;
using DorbeRex.Search.Logging;
using DorbeRex.Toolkit.Common;
using DorbeRex.Toolkit.Common.Crawl;

namespace RallaRen.Search.WebApp.Controllers
{
    using DorbeRex.Search.Common.TargetSystems;
    using System.Text.RegularExpressions;

    /// <summary>
    /// Every route is nested under a content source id, but Get, Create, Update and Delete by id do
    /// not read that route value themselves.
    /// </summary>
    [RoutePrefix("api/contents/{contentSourceId}/metadata-properties")]
    public class ContentSourceMetadataPropertiesController : QueryableControllerBase2<ContentMetadataItem>
    {
        /// <summary>
        /// Handler strings are compared with a switch, which is an exact ordinal match, so these
        /// must equal the stored destination handler character for character, including the double
        /// space after the comma in some of them.
        /// </summary>
        private const string MICROSOFT_SEARCH_TARGET_TYPE = "RallaRen.MicrosoftSearch.ConnectorsExtension.MicrosoftSearchTarget,  RallaRen.MicrosoftSearch.ConnectorsExtension";
        private const string AZURE_SEARCH_TARGET_TYPE = "RallaRen.AzureSearch.ConnectorsExtension.AzureTarget, RallaRen.AzureSearch.ConnectorsExtension";
        private const string ELASTIC_SEARCH_TARGET_TYPE = "RallaRen.ElasticSearch.ConnectorsExtension.ElasticTarget,  RallaRen.ElasticSearch.ConnectorsExtension";
        private const string ELASTIC_SEARCH_APP_AUTH_TARGET_TYPE = "RallaRen.ElasticSearch.ConnectorsExtension.ElasticTargetAppAuth,  RallaRen.ElasticSearch.ConnectorsExtension";

        private const string AWS_OPEN_SEARCH_TARGET_TYPE = "RallaRen.ElasticSearch.ConnectorsExtension.AwsOpensearchTarget,  RallaRen.ElasticSearch.ConnectorsExtension";
        private const string AWS_OPEN_SEARCH_WITH_CREDENTIALS_TARGET_TYPE = "RallaRen.ElasticSearch.ConnectorsExtension.AwsOpensearchCredentialsFileTarget,  RallaRen.ElasticSearch.ConnectorsExtension";

        private static readonly ILogger _logger = LogManager.GetLogger(typeof(ContentSourceMetadataPropertiesController));

        private readonly IMapper _mapper;
        private readonly ITaskFactory _taskFactory;
        /// <summary>
        /// Created with each controller instance; each action endpoint registers its task here
        /// under the Guid it returns to the caller.
        /// </summary>
        private readonly TasksManager _tasksManager = new TasksManager();
        private readonly IDalServiceFactory _dalServiceFactory;
        private readonly IAuditLogService _auditLogService;

        public ContentSourceMetadataPropertiesController(IDalServiceFactory dalServiceFactory,
            ITaskFactory taskFactory,
            IAuditLogService auditLogService) :
            base(
                () => dalServiceFactory.GetContentSourceMetadataPropertyService(),
                auditLogService,
                dalServiceFactory)
        {
            // The map ignores Id, so any object passed through CreateModel comes back without the
            // source's Id.
            var config = new MapperConfiguration(cfg =>
            {
                cfg.CreateMap<MetadataItem, ContentMetadataItem>()
                    .ForMember(x => x.Id, opt => opt.Ignore());
            });
            _mapper = config.CreateMapper();
            _taskFactory = taskFactory;
            _dalServiceFactory = dalServiceFactory;
            _auditLogService = auditLogService;
        }

        /// <summary>
        /// Runs the item through the mapper built in the constructor; GetTemplate relies on this to
        /// return a new, unsaved item.
        /// </summary>
        protected override ContentMetadataItem CreateModel(ContentMetadataItem item)
        {
            return _mapper.Map<ContentMetadataItem>(item);
        }

        /// <summary>
        /// Shadows the base GetPage so the route can supply contentSourceId; the base query itself
        /// only applies the OData options.
        /// </summary>
        [HttpGet]
        [Route("")]
        public new PageResult<ContentMetadataItem> GetPage([FromUri] int contentSourceId, ODataQueryOptions<ContentMetadataItem> options)
        {
            var pageResults = base.GetPage(options);

            // Built-in values are filled before defaults are set; the two steps touch different
            // fields, so their order does not change the result.
            ProcessBuiltInMetadataList(ref pageResults);

            // Uses the route's contentSourceId to pick the destination, whereas the previous step
            // uses the ContentSourceId of the first item that has one.
            SetDefaultTargetSpecificMetadata(contentSourceId, pageResults);

            return pageResults;
        }

        [HttpGet]
        [Route("{id}")]
        public override ContentMetadataItem Get(int id)
        {
            var item = base.Get(id);
            return item;
        }

        /// <summary>
        /// Lists what a property can be bound to: the crawl source's columns and the enrichment
        /// pipeline outputs of the requested type.
        /// </summary>
        [HttpGet]
        [Route("fetch")]
        public ContentMetadataListResponse FetchContentProperties([FromUri]int contentSourceId, MetadataValueDataType propertyType = MetadataValueDataType.Text)
        {
            var response = new ContentMetadataListResponse();

            var contentService = _dalServiceFactory.GetContentService();
            var connectionService = _dalServiceFactory.GetConnectionService();

            var content = contentService.Get(contentSourceId);

            // A missing content or connection record makes the following dereference throw; there
            // is no null handling here.
            var connection = connectionService.Get(content.ConnectionId);

            var handlerClassName = CommonMethods.GetHandlerClass(connection.Type);
            // The crawler handler class is resolved from the connection type and then instantiated
            // by name, so the cast fails if that class does not derive from CrawlSourceBase.
            var crawlSource = (CrawlSourceBase)new CrawlSourceFactory().Create(handlerClassName, connection);
            crawlSource.DalFactory = _dalServiceFactory;

            var availableContentProperties = crawlSource.GetAvailableColumns(connection, content);
            // Sorted case-insensitively, so "author", "Body" and "date" stay in that order rather
            // than putting capitals first.
            response.AvailableProperties = availableContentProperties.OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToList();

            var availableEnrichmentPipelineProperties = content.CewsOutputProperties?.OrderBy(x => x.PropertyName, StringComparer.OrdinalIgnoreCase);
            // The output property type and the requested MetadataValueDataType are different enums
            // compared by their numeric values, so they must keep matching numbering; if the
            // content has no enrichment outputs this list stays null rather than empty.
            response.AvailableEnrichmentPipelineProperties = availableEnrichmentPipelineProperties?.Where(outputProp => (int)outputProp.PropertyType == (int)propertyType).Select(outputProp => outputProp.PropertyName).ToList();
            
            return response;
        }

        /// <summary>
        /// Returns messages produced by the destination handler after it inspects the full property
        /// set of the content's master.
        /// </summary>
        [HttpGet]
        [Route("diagnostics")]
        public List<string> GetContentMetadataDiagnostics([FromUri]int contentSourceId)
        {
            var infoMessages = new List<string>();

            var contentService = _dalServiceFactory.GetContentService();

            var content = contentService.Get(contentSourceId);
            // A content that follows a master has no metadata of its own for this purpose, so
            // destination and properties are both taken from the master; otherwise the content is
            // its own master.
            var masterContent = content.MasterContentId.HasValue
                ? contentService.Get(content.MasterContentId.Value)
                : content;

            var destinationService = _dalServiceFactory.GetDestinationService();
            var destination = destinationService.Get(masterContent.DestinationId);

            var destinationFactory = new DestinationFactory();
            var destinationInstance = destinationFactory.Create(destination.Handler, masterContent, _dalServiceFactory);

            var contentSourceMetadataPropertyService = _dalServiceFactory.GetContentSourceMetadataPropertyService();

            var allProperties = contentSourceMetadataPropertyService.GetAllContentMetadataByContent(masterContent.Id);

            // Each stored property is projected to the handler-neutral MetadataField shape that
            // the destination's diagnostics accept; the Select is lazy and runs only at ToArray
            // below.
            var metadataFields = allProperties.Select(prop => new MetadataField
            {
                Name = prop.Title,
                Type = prop.DataTypeString,
                IsMultiValue = prop.IsMultiValued,
                IsActive = prop.IsActive,
                IsRefinable = prop.IsRefinable,
                IsRetrievable = prop.IsRetrievable,
                IsSearchable = prop.IsSearchable,
                IsSortable = prop.IsSortable,
                FullTextIndex = prop.IsFullTextIndex,
                ExactMatch = prop.IsExactMatch,
                TargetSpecificParameters = prop.TargetSpecificParameters, 
            });

            infoMessages.AddRange(destinationInstance.MetadataDiagnostics(metadataFields.ToArray()));

            return infoMessages;
        }

        /// <summary>
        /// Builds an unsaved, manually created property whose index flags start from the content
        /// source's defaults, so a new property form opens with the same settings generated
        /// properties get.
        /// </summary>
        [HttpGet]
        [Route("template")]
        public MetadataItem GetTemplate([FromUri]int contentSourceId, MetadataValueDataType propertyType = MetadataValueDataType.Text)
        {
            var contentService = _dalServiceFactory.GetContentService();
            var content = contentService.Get(contentSourceId);
            
            var metadataItem = new ContentMetadataItem
            {
                ContentSourceId = contentSourceId,
                DataType = propertyType,
                IsActive = true,
                IsManuallyCreated = true,
                IsRefinable = content.DefaultIsRefinable,
                IsRetrievable = content.DefaultIsRetrievable,
                IsSearchable = content.DefaultIsSearchable,
                IsFullTextIndex = content.DefaultIsFullTextIndex,
                IsExactMatch = content.DefaultIsExactMatch,
                IsSortable = content.DefaultIsSortable
            };

            // Adds the destination-specific parameter object before mapping; for an unknown
            // handler TargetSpecificParameters is left unset.
            SetDefaultTargetSpecificMetadata(contentSourceId, metadataItem);
            
            return CreateModel(metadataItem);
        }

        /// <summary>
        /// Validation runs with no id, so only the title check applies on create; the old-style
        /// bracket check needs an existing item.
        /// </summary>
        [HttpPost]
        [Route("")]
        public override ContentMetadataItem Create([FromBody] ContentMetadataItem model)
        {
            // Throws ApplicationException on an invalid title, before anything is stored or
            // audited.
            ValidateMetadata(null, model);
            var createdItem = base.Create(model);
            LogAction(_auditLogService, null, createdItem, model, "Request logged because of a triggered create on a content metadata item.", false);
            return createdItem;
        }

        [HttpPut]
        [Route("{id}")]
        public override ContentMetadataItem Update(int id, [FromBody] ContentMetadataItem model)
        {
            // The stored item is read before any change so the audit entry can record both the old
            // and the new state.
            var oldItem = base.Get(id);
            ValidateMetadata(id, model);

            // Stays an empty ScriptableProperty unless the property is linked, in which case it
            // keeps the caller's value for the response.
            ScriptableProperty metadataValueBeforeSaving = new ScriptableProperty();
            if (!string.IsNullOrEmpty(model.LinkedToProperty))
            {
                metadataValueBeforeSaving = model.Value;
                // For linked properties the value lives on the content record: this writes it
                // there and clears model.Value, so the property row is saved with an empty value.
                SaveLinkedMetadataValuesToContent(ref model);
            }

            var updatedItem = base.Update(id, model);

            if (!string.IsNullOrEmpty(model.LinkedToProperty))
            {
                // Puts the value the caller sent back on the returned item, so the response shows
                // what was saved to the content rather than the cleared field.
                updatedItem.Value = metadataValueBeforeSaving;
            }

            LogAction(_auditLogService, oldItem, updatedItem, model, "Request logged because of a triggered update on a content metadata item.", true);
            return updatedItem;
        }

        /// <summary>
        /// Starts a background import of property definitions from the content source named by
        /// importFrom into this one; the caller's generation settings are copied into a fresh
        /// settings object.
        /// </summary>
        [HttpPost]
        [Route("actions/import/{importFrom}")]
        public AsyncTaskModel ImportAction([FromUri] int contentSourceId, [FromUri] int importFrom, [FromBody]GenerateMetadataActionModel model)
        {
            var task = _taskFactory.ImportMetadataTask(contentSourceId, importFrom, new TargetSystemMetadataGenerationSettings
            {
                CreateTargetSystemProperties = model.CreateTargetSystemProperties,
                TargetSystemPropertyPrefix = model.TargetSystemPropertyPrefix
            });
            var id = Guid.NewGuid();
            _tasksManager.RegisterTask(id, task);
            task.Start();
            LogAction(_auditLogService, null, null, contentSourceId, "Request logged because of a triggered import metadata properties action.", false);
            // Progress is a fraction turned into a whole percentage by truncation, for example
            // 0.257 gives 25 and 0.999 gives 99; the status is Running regardless of how far the
            // task has got.
            return new AsyncTaskModel
            {
                Id = id,
                Progress = (int)(task.Progress * 100),
                Status = AsyncTaskStatus.Running,
                StatusMessage = "Importing properties..."
            };
        }

        /// <summary>
        /// Starts a task that makes masterContentId the master of this content source; the returned
        /// Id is the key the task was registered under.
        /// </summary>
        [HttpPost]
        [Route("actions/mastercontent/{masterContentId}")]
        public AsyncTaskModel UserMasterContentAction([FromUri] int contentSourceId, [FromUri] int masterContentId)
        {
            var task = _taskFactory.MasterContentTask(contentSourceId, masterContentId);
            var id = Guid.NewGuid();
            _tasksManager.RegisterTask(id, task);
            task.Start();
            LogAction(_auditLogService, null, null, contentSourceId, "Request logged because of a triggered change master content action.", false);
            return new AsyncTaskModel
            {
                Id = id,
                Progress = (int)(task.Progress * 100),
                Status = AsyncTaskStatus.Running,
                StatusMessage = "Changing master content..."
            };
        }

        /// <summary>
        /// Starts a task that removes the master link; DuplicateMasterMetadata is passed through to
        /// the task unchanged.
        /// </summary>
        [HttpPost]
        [Route("actions/mastercontent/unset")]
        public AsyncTaskModel UnsetMasterContent([FromUri] int contentSourceId, [FromBody] SetMetadataSettingActionModel setMetadataSettingsAction)
        {
            var task = _taskFactory.UnsetMasterContentTask(contentSourceId, setMetadataSettingsAction.DuplicateMasterMetadata);
            var id = Guid.NewGuid();
            _tasksManager.RegisterTask(id, task);
            task.Start();
            LogAction(_auditLogService, null, null, contentSourceId, "Request logged because of a triggered revert master content action.", false);
            return new AsyncTaskModel
            {
                Id = id,
                Progress = (int)(task.Progress * 100),
                Status = AsyncTaskStatus.Running,
                StatusMessage = "Reverting master content..."
            };
        }

        /// <summary>
        /// Same start pattern as the other actions but writes no audit entry, since it only checks
        /// compatibility with the proposed master.
        /// </summary>
        [HttpPost]
        [Route("actions/mastercontent/{masterContentId}/testCompatibility")]
        public AsyncTaskModel TestCompatibilityMasterContentAction([FromUri] int contentSourceId, [FromUri] int masterContentId)
        {
            var task = _taskFactory.MasterContentTestCompatibilityTask(contentSourceId, masterContentId);
            var id = Guid.NewGuid();
            _tasksManager.RegisterTask(id, task);
            task.Start();
            return new AsyncTaskModel
            {
                Id = id,
                Progress = (int)(task.Progress * 100),
                Status = AsyncTaskStatus.Running,
                StatusMessage = "Verifying compatibility..."
            };
        }

        [HttpPost]
        [Route("actions/updateMetadataSettingsWith")]
        public AsyncTaskModel UpdateMetadataSettingsWith([FromUri] int contentSourceId, [FromBody] SetMetadataSettingsActionModel setMetadataSettingsAction)
        {
            var task = _taskFactory.UpdateMetadataSettingsTask(contentSourceId, setMetadataSettingsAction.Setting, setMetadataSettingsAction.MetadataIds);
            var id = Guid.NewGuid();
            _tasksManager.RegisterTask(id, task);
            task.Start();
            // The whole request model, with its setting and property ids, is the audited payload,
            // and the content id appears only in the message text.
            LogAction(_auditLogService, null, null, setMetadataSettingsAction, $"Request logged because of a triggered update metadata settings action for content id {contentSourceId}.", false);
            return new AsyncTaskModel
            {
                Id = id,
                Progress = (int)(task.Progress * 100),
                Status = AsyncTaskStatus.Running,
                StatusMessage = "Updating properties..."
            };
        }

        /// <summary>
        /// Deletes the listed properties in the background, unlike Delete, which removes a single
        /// item during the request.
        /// </summary>
        [HttpPost]
        [Route("actions/deleteMetadataProperties")]
        public AsyncTaskModel DeleteMetadataProperties([FromUri] int contentSourceId, [FromBody] DeleteMetadataPropertiesActionModel deleteMetadataPropertiesActionModel)
        {
            var task = _taskFactory.DeleteMetadataPropertiesTask(contentSourceId, deleteMetadataPropertiesActionModel.MetadataIds);
            var id = Guid.NewGuid();
            _tasksManager.RegisterTask(id, task);
            task.Start();
            LogAction(_auditLogService, null, null, deleteMetadataPropertiesActionModel, $"Request logged because of a triggered delete metadata properties action for content id {contentSourceId}.", false);
            return new AsyncTaskModel
            {
                Id = id,
                Progress = (int)(task.Progress * 100),
                Status = AsyncTaskStatus.Running,
                StatusMessage = "Deleting properties..."
            };
        }

        /// <summary>
        /// Starts generation of properties for this content source, with the same settings copy as
        /// the import action.
        /// </summary>
        [HttpPost]
        [Route("actions/generate")]
        public AsyncTaskModel GenerateAction([FromUri]int contentSourceId, [FromBody]GenerateMetadataActionModel model)
        {
            var task = _taskFactory.GenerateMetadataTask(contentSourceId, new TargetSystemMetadataGenerationSettings
            {
                CreateTargetSystemProperties = model.CreateTargetSystemProperties,
                TargetSystemPropertyPrefix = model.TargetSystemPropertyPrefix
            });
            var id = Guid.NewGuid();
            _tasksManager.RegisterTask(id, task);
            task.Start();
            LogAction(_auditLogService, null, null, contentSourceId, "Request logged because of a triggered generate metadata action.", false);
            return new AsyncTaskModel
            {
                Id = id,
                Progress = (int)(task.Progress * 100),
                Status = AsyncTaskStatus.Running,
                StatusMessage = "Creating properties..."
            };
        }

        /// <summary>
        /// Starts a task that purges this content source's metadata properties; only the content id
        /// is audited.
        /// </summary>
        [HttpPost]
        [Route("actions/purge")]
        public AsyncTaskModel PurgeAction([FromUri]int contentSourceId)
        {
            var task = _taskFactory.PurgeContentSourceMetadataTask(contentSourceId);
            var id = Guid.NewGuid();
            _tasksManager.RegisterTask(id, task);
            task.Start();
            LogAction(_auditLogService, null, null, contentSourceId, "Request logged because of a triggered purge metadata properties action.", false);

            return new AsyncTaskModel
            {
                Id = id,
                Progress = (int)(task.Progress * 100),
                Status = AsyncTaskStatus.Running,
                StatusMessage = "Purging metadata properties..."
            };
        }

        /// <summary>
        /// The audit entry is written before the delete and carries no item data, so it records
        /// only that a delete was requested.
        /// </summary>
        [HttpDelete]
        [Route("{id}")]
        public override void Delete(int id)
        {
            LogAction(_auditLogService, null, null, null, "Request logged because of a triggered delete on a content metadata item.", false);
            base.Delete(id);
        }

        /// <summary>
        /// Fills the Value of every linked property on the page from the content record; failures
        /// are logged and swallowed, so the page is still returned with the values it already had.
        /// </summary>
        private void ProcessBuiltInMetadataList(ref PageResult<ContentMetadataItem> pageResults)
        {
            try
            {
                var contentService = _dalServiceFactory.GetContentService();

                // The content source is taken from the first item that has one; an empty page, or
                // one where no item has a ContentSourceId, leaves the page untouched.
                var template = pageResults.Where(x => x.ContentSourceId.HasValue).FirstOrDefault();
                if (template == null)
                {
                    return;
                }

                int contentSourceId = template.ContentSourceId.Value;
                var content = contentService.Get(contentSourceId);

                foreach (var metadataItem in pageResults)
                {
                    // Unlinked properties keep their stored value; only items with a
                    // LinkedToProperty key are overwritten.
                    if (!string.IsNullOrEmpty(metadataItem.LinkedToProperty))
                    {
                        metadataItem.Value = GetBuiltInMetadataValue(metadataItem, content);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error("An error occured while processing built in metadata list. Exception: {0}", ex);
            }

        }

        /// <summary>
        /// Sets the target-specific parameter object for one new item from its destination's
        /// handler; Elastic variants share one parameter type, as do the two OpenSearch variants,
        /// and any other handler leaves the item unchanged.
        /// </summary>
        private void SetDefaultTargetSpecificMetadata(int contentSourceId, ContentMetadataItem contentMetadataItem)
        {
            // Two lookups: content source to destination id, then destination to its handler
            // string; a missing record makes this throw.
            int destinationId = _dalServiceFactory.GetContentService().Get(contentSourceId).DestinationId;
            string handler = _dalServiceFactory.GetDestinationService().Get(destinationId).Handler;

            switch (handler)
            {
                case MICROSOFT_SEARCH_TARGET_TYPE:
                    contentMetadataItem.TargetSpecificParameters = new MicrosoftSearchSpecificMetadataParameters();
                    break;
                case AZURE_SEARCH_TARGET_TYPE:
                    contentMetadataItem.TargetSpecificParameters = new AzureSearchSpecificMetadataParameters();
                    break;
                case ELASTIC_SEARCH_TARGET_TYPE:
                    contentMetadataItem.TargetSpecificParameters = new ElasticSearchSpecificMetadataParameters();
                    break;
                case ELASTIC_SEARCH_APP_AUTH_TARGET_TYPE:
                    contentMetadataItem.TargetSpecificParameters = new ElasticSearchSpecificMetadataParameters();
                    break;
                case AWS_OPEN_SEARCH_TARGET_TYPE:
                    contentMetadataItem.TargetSpecificParameters = new AwsOpenSearchSpecificMetadataParameters();
                    break;
                case AWS_OPEN_SEARCH_WITH_CREDENTIALS_TARGET_TYPE:
                    contentMetadataItem.TargetSpecificParameters = new AwsOpenSearchSpecificMetadataParameters();
                    break;
            }
        }

        /// <summary>
        /// Page version of the method above: only items whose TargetSpecificParameters is null
        /// receive a default, and items that already have parameters keep them.
        /// </summary>
        private void SetDefaultTargetSpecificMetadata(int contentSourceId, PageResult<ContentMetadataItem> pageResults)
        {
            int destinationId = _dalServiceFactory.GetContentService().Get(contentSourceId).DestinationId;
            string handler = _dalServiceFactory.GetDestinationService().Get(destinationId).Handler;

            switch (handler)
            {
                case MICROSOFT_SEARCH_TARGET_TYPE:
                    SpecificParameters defaultMicrosoftTargetSpecificParameters = new MicrosoftSearchSpecificMetadataParameters();
                    // A single instance is created per call and assigned to every matching item,
                    // so all defaulted items on the page reference the same object.
                    pageResults.Where(item => item.TargetSpecificParameters == null).ForEach(item => item.TargetSpecificParameters = defaultMicrosoftTargetSpecificParameters);
                    break;
                case AZURE_SEARCH_TARGET_TYPE:
                    SpecificParameters defaultAzureTargetSpecificParameters = new AzureSearchSpecificMetadataParameters();
                    pageResults.Where(item => item.TargetSpecificParameters == null).ForEach(item => item.TargetSpecificParameters = defaultAzureTargetSpecificParameters);
                    break;
                case ELASTIC_SEARCH_TARGET_TYPE:
                    SpecificParameters defaultElasticTargetSpecificParameters = new ElasticSearchSpecificMetadataParameters();
                    pageResults.Where(item => item.TargetSpecificParameters == null).ForEach(item => item.TargetSpecificParameters = defaultElasticTargetSpecificParameters);
                    break;
                case ELASTIC_SEARCH_APP_AUTH_TARGET_TYPE:
                    SpecificParameters defaultElasticTargetAppAuthSpecificParameters = new ElasticSearchSpecificMetadataParameters();
                    pageResults.Where(item => item.TargetSpecificParameters == null).ForEach(item => item.TargetSpecificParameters = defaultElasticTargetAppAuthSpecificParameters);
                    break;
                case AWS_OPEN_SEARCH_TARGET_TYPE:
                    SpecificParameters defaultOpenSearchTargetSpecificParameters = new AwsOpenSearchSpecificMetadataParameters();
                    pageResults.Where(item => item.TargetSpecificParameters == null).ForEach(item => item.TargetSpecificParameters = defaultOpenSearchTargetSpecificParameters);
                    break;
                case AWS_OPEN_SEARCH_WITH_CREDENTIALS_TARGET_TYPE:
                    SpecificParameters defaultOpenSearchCredsFileTargetSpecificParameters = new AwsOpenSearchSpecificMetadataParameters();
                    pageResults.Where(item => item.TargetSpecificParameters == null).ForEach(item => item.TargetSpecificParameters = defaultOpenSearchCredsFileTargetSpecificParameters);
                    break;
            }
        }

        /// <summary>
        /// Maps a lowercase link key to the matching field of the content record; keys are
        /// case-sensitive, and an unknown key returns a new empty ScriptableProperty.
        /// </summary>
        public ScriptableProperty GetBuiltInMetadataValue(ContentMetadataItem metadataItem, ContentItem content)
        {
            ScriptableProperty builtInMetadataValue = new ScriptableProperty();

            // These keys must stay in step with those in SaveLinkedMetadataValuesToContent, or a
            // value written on update will not be read back on list.
            switch (metadataItem.LinkedToProperty)
            {
                case "title":
                    builtInMetadataValue = content.ItemTitle;
                    break;
                case "author":
                    builtInMetadataValue = content.ItemAuthor;
                    break;
                case "fileextension":
                    builtInMetadataValue = content.ItemExtension;
                    break;
                case "container":
                    builtInMetadataValue = content.ItemContainerUrl;
                    break;
                case "url":
                    builtInMetadataValue = content.ItemUrl;
                    break;
                case "unstructureddata":
                    builtInMetadataValue = content.ScriptableData;
                    break;
            }

            return builtInMetadataValue;
        }

        /// <summary>
        /// Writes the property's value into the linked field of its content record and then clears
        /// the value on the model, so the property row itself stores nothing.
        /// </summary>
        private void SaveLinkedMetadataValuesToContent(ref ContentMetadataItem model)
        {
            try
            {
                // Without a content source there is no record to write to; the exception goes
                // through the catch below, is logged and rethrown, so the update stops before
                // base.Update.
                if (!model.ContentSourceId.HasValue)
                {
                    throw new Exception(string.Format("An error occured while saving the metadata property {0}. The content source id is null.", model.Title));
                }

                var contentService = _dalServiceFactory.GetContentService();

                var content = contentService.Get(model.ContentSourceId.Value);

                // An unknown key changes no field, but the value is still cleared and the content
                // is still saved.
                switch (model.LinkedToProperty)
                {
                    case "title":
                        content.ItemTitle = model.Value;
                        break;
                    case "author":
                        content.ItemAuthor = model.Value;
                        break;
                    case "fileextension":
                        content.ItemExtension = model.Value;
                        break;
                    case "container":
                        content.ItemContainerUrl = model.Value;
                        break;
                    case "url":
                        content.ItemUrl = model.Value;
                        break;
                    case "unstructureddata":
                        content.ScriptableData = model.Value;
                        break;
                }

                // Cleared before saving the content; Update holds the original value separately
                // and restores it on the response.
                model.Value = new ScriptableProperty();

                contentService.Save(content);
            }
            catch (Exception ex)
            {
                _logger.Error("An error occured while saving the metadata property {0}. Exception: {1}", model.Title, ex);
                throw ex;
            }

        }

        /// <summary>
        /// Throws ApplicationException to reject a title outside letters, digits and underscores,
        /// and, on update only, a switch to the bracketed combine-value column format.
        /// </summary>
        private void ValidateMetadata(int? id, ContentMetadataItem model)
        {
            // The pattern uses *, so an empty title passes; a null title makes Regex.IsMatch throw
            // ArgumentNullException instead of this message.
            if (!Regex.IsMatch(model.Title, @"^[a-zA-Z0-9_]*$")) throw new ApplicationException("Title may contain only letters, digits and underline characters only.");
            // Null Value or Column makes the lifted comparison false, so the check is skipped; it
            // applies only to a combine-value update whose new column starts with '['.
            if (id != null && model.ValueCalculationMode == MetadataCalculationMode.CombineValue && model.Value?.Column?.Length > 0 && model.Value?.Column[0] == '[')
            {
                var existing = base.Get(id.Value);
                // The bracket form is kept only if the stored item already used it: stored "[a]"
                // to new "[b]" passes, stored "a" or no column to new "[b]" is rejected.
                if (existing.Value.Column == null || !existing.Value.Column.StartsWith("[")) throw new ApplicationException("Old style content property templates (in square brackets) are no longer supported.");
            }
        }
    }
}
