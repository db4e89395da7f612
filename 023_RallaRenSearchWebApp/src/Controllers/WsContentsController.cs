using System;
using System.Linq;
using System.Web.Http;
using AutoMapper;
using RallaRen.Search.WebApp.Controllers.Common;
using RallaRen.Search.WebApp.Models;
using RallaRen.Search.WebApp.Util;
using Newtonsoft.Json;
using DorbeRex.Search.Common;
using DorbeRex.Search.DataAccess;
using DorbeRex.Search.DataAccess.EncryptorUtil;
using DorbeRex.Search.Service.Interfaces.V4;
using DorbeRex.Toolkit.Common;

namespace RallaRen.Search.WebApp.Controllers
{
    [RoutePrefix("api/ws-content-sources")]
    public class WsContentsController : ContentsControllerBase<WsContentItem>
    {
        private readonly IMapper _mapper;
        private readonly IAuditLogService _auditLogService;

        private readonly ContentCloneHelper<WsContentItem> _cloneHelper;

        public WsContentsController(IDalServiceFactory dalServiceFactory, IAuditLogService auditLogService)
            : base(() => dalServiceFactory.GetWsContentService(), auditLogService, dalServiceFactory)
        {
            // The map leaves Id unset on the WsContentModel, so the model's Id is not copied from
            // the item by the mapper.
            var mapperConfiguration =
                new MapperConfiguration(cfg => cfg.CreateMap<WsContentItem, WsContentModel>()
                                                  .ForMember(x => x.Id, opt => opt.Ignore()));
            _auditLogService = auditLogService;
            _mapper = mapperConfiguration.CreateMapper();
            // These fields are not declared in this class; they come from the base and are set
            // here.
            _dalServiceFactory = dalServiceFactory;
            _webAppUtils = new WebAppUtils(dalServiceFactory);

            _passwordObfuscator =
                new PasswordObfuscator<WsContentItem>(x => new[] {x.PipelineServiceAuthInfo},
                                                      x => dalServiceFactory.GetWsContentService().Get(x.Id));

            _passwordEncryptor =
                new PasswordEncryptor<WsContentItem>(x => new[] {x.PipelineServiceAuthInfo},
                                                     x => dalServiceFactory.GetWsContentService().Get(x.Id));
            _cloneHelper =
                new ContentCloneHelper<WsContentItem>(dalServiceFactory, x => new[] {x.PipelineServiceAuthInfo});

        }

        /// <summary>
        /// WsContentModel is returned as a WsContentItem. CloneContent depends on this when it
        /// casts Get's result back to WsContentModel.
        /// </summary>
        protected override WsContentItem CreateModel(WsContentItem item)
        {
            var model = _mapper.Map<WsContentModel>(item);
            PostProcessModel(model);
            return model;
        }

        [HttpGet]
        [Route("{id}")]
        public override WsContentItem Get(int id)
        {
            return base.Get(id);
        }

        [HttpGet]
        [Route("")]
        public WsContentItem GetTemplate([FromUri] int? connectionId = null)
        {
            var newConnection = new WsContentItem
                                {
                                    ConnectionId = connectionId.HasValue ? connectionId.Value : -1,
                                    CrawlStartDate = new DateTime(1990, 1, 1, 0, 0, 0, DateTimeKind.Utc),
                                    MaxPageSize = 20000,
                                    MaxFileSize = 50,
                                    MaxTextSize = 1000000,
                                    PropertyPrefix = "ESC_",
                                    DefaultIsActive = true,
                                    FullCrawlNeeded = true,
                                    DefaultIsFullTextIndex = true
                                };
            return CreateModel(newConnection);
        }

        [HttpGet]
        [Route("{id}/clone")]
        public WsContentModel CloneContent(int id)
        {
            // The cast holds only while Get hands back the WsContentModel that CreateModel builds.
            var source = (WsContentModel)Get(id);
            // The JSON round trip yields an independent copy, so the changes below do not touch
            // source.
            string modelAsJson = JsonConvert.SerializeObject(source);
            var target = JsonConvert.DeserializeObject<WsContentModel>(modelAsJson);
            // Title, target index and id are cleared so that a save creates a new record instead
            // of overwriting the original.
            target.Title = string.Empty;
            target.TargetIndex = string.Empty;
            target.NullableId = null;
            target.IsCloned = true;
            // Create reads this id to fetch the original item's hidden credentials.
            target.ClonedContentId = id;
            return target;
        }

        public override WsContentItem Create(WsContentItem model)
        {
            // A clone is saved as a new item and carries the hidden credentials of the content it
            // was cloned from; they are restored from ClonedContentId.
            _cloneHelper.Deobfuscate(model, x => _dalServiceFactory.GetWsContentService().Get(x));
            return base.Create(model);
        }

        [HttpPut]
        [Route("{id}")]
        public override WsContentItem Update(int id, WsContentItem model)
        {
            // The stored record is loaded by model.Id before the update, so the audit entry can
            // compare the old and new state.
            var originalModel = _dalServiceFactory.GetWsContentService().Get(model.Id);
            var result = CreateModel(Update(id, model, originalModel));
            LogAction(_auditLogService, originalModel, result, model,
                        "Request logged because of a triggered create on a webservice content source.", true);
            return result;
        }

        [HttpDelete]
        public override void Delete(int id)
        {
            // The record is deleted first, and only the id is logged because no model remains.
            base.Delete(id);
            LogAction(_auditLogService, null, null, id,
                        "Request logged because of a triggered delete on a webservice content source.", false);
        }

        private void PostProcessModel(WsContentModel model)
        {
            // Passwords are hidden before any lookup data is attached, so the returned model never
            // carries plain PipelineServiceAuthInfo passwords.
            _passwordObfuscator.Obfuscate(model);

            model.AvailableConnections =
                _dalServiceFactory.GetWsConnectionService()
                                  .GetAll()
                                  .OrderBy(x => x.Title, StringComparer.OrdinalIgnoreCase)
                                  .Select(
                                      x =>
                                      new BasicInfoConnectionItem()
                                      {
                                          Id = x.Id,
                                          Title = x.Title,
                                          Type = x.Type
                                      }).ToArray();

            // Type is the short class name resolved from the destination's Handler type name, e.g.
            // a handler resolving to FooHandler shows "FooHandler".
            model.AvailableDestinations =
                _dalServiceFactory.GetDestinationService()
                                  .GetAll().OrderBy(x => x.Title, StringComparer.OrdinalIgnoreCase)
                                  .Select(
                                      x =>
                                      new ContentTargetItem
                                      {
                                          Id = x.Id,
                                          Title = x.Title,
                                          Type = Type.GetType(x.Handler).Name
                                      }).ToArray();

            model.AvailableCacheDatabaseConnections =
                _dalServiceFactory.GetDatabaseConnectionService().GetAll()
                                  .OrderBy(x => x.Title,
                                           StringComparer.OrdinalIgnoreCase).ToList();

            model.AvailableDatasets = _dalServiceFactory.GetDsContentService().GetAll()
                                                        .OrderBy(x => x.Title,
                                                                 StringComparer.OrdinalIgnoreCase)
                                                        .ToArray();

            // A null option falls back to the model's default option.
            model.UnstructuredDataOption = model.UnstructuredDataOption ?? model.DefaultUnstructuredDataOption;
            // The date text comes from ToString with no format argument, so its form follows the
            // current culture.
            model.CrawlStartDateString = model.CrawlStartDate.ToString();

            foreach (var databaseConnectionItem in model.AvailableCacheDatabaseConnections)
                _dbPasswordObfuscator.Obfuscate(databaseConnectionItem);

            // The flag stays false unless a connection is linked and its discovery data reports
            // support for the max page size parameter.
            model.IsMaxPageSizeSupported = false;

            if (model.ConnectionId >= 0)
            {
                var wsConnectionItemFromDb = _dalServiceFactory.GetWsConnectionService().Get(model.ConnectionId);

                var discoveryInformationFromDatabase =
                    (DiscoveryInfo)CommonFunctions.DeSerialize(wsConnectionItemFromDb.WsDiscoveryXml.MyToString(),
                                                               typeof(DiscoveryInfo));

                if (discoveryInformationFromDatabase.SupportsMaxPageSizeParameter)
                {
                    model.IsMaxPageSizeSupported = true;
                }
            }
        }
    }

    
}
