using Microsoft.AspNet.OData;
using AutoMapper;
using RallaRen.Search.WebApp.Controllers.Common;
using RallaRen.Search.WebApp.Models;
using RallaRen.Search.WebApp.Util;
using Newtonsoft.Json;
using DorbeRex.Search.Common;
using DorbeRex.Search.Common.DomainModels;
using DorbeRex.Search.DataAccess;
using DorbeRex.Search.DataAccess.EncryptorUtil;
using DorbeRex.Search.Service.Interfaces.V4;
using DorbeRex.Toolkit.Common;
using System;
using System.Linq;
using System.Web.Http;
using RallaRen.Search.Security;

namespace RallaRen.Search.WebApp.Controllers
{
    [RoutePrefix("api/ws-connections")]
    public class WsConnectionsController : ControllerBase2<WsConnectionItem>

	{
		private readonly IAuditLogService _auditLogService;
        private readonly IMapper _mapper;
        private readonly IDalServiceFactory _dalServiceFactory;
        private readonly PasswordObfuscator<WsConnectionItem> _passwordObfuscator;
        private readonly PasswordEncryptor<WsConnectionItem> _passwordEncryptor;
        private readonly ConnectionCloneHelper<WsConnectionItem> _cloneHelper;

        public WsConnectionsController(IDalServiceFactory dalServiceFactory, IAuditLogService auditLogService) : base(() => dalServiceFactory.GetWsConnectionService(), auditLogService, dalServiceFactory)
        {
			var mapperConfiguration = new MapperConfiguration(
                cfg => cfg.CreateMap<WsConnectionItem, WsConnectionModel>()
                          .ForMember(x => x.Id, opt => opt.Ignore()));
			_auditLogService = auditLogService;
			this._mapper = mapperConfiguration.CreateMapper();
            _dalServiceFactory = dalServiceFactory;
            _passwordObfuscator = new PasswordObfuscator<WsConnectionItem>(x => new object[] {x.SourceSystemPassword, x.ServiceAuthInfo},
                                                                           x => _dalServiceFactory.GetWsConnectionService().Get(x.Id));
            _passwordEncryptor = new PasswordEncryptor<WsConnectionItem>(x => new object[] { x.SourceSystemPassword, x.ServiceAuthInfo },
                                                                           x => _dalServiceFactory.GetWsConnectionService().Get(x.Id));

            _cloneHelper = new ConnectionCloneHelper<WsConnectionItem>(_dalServiceFactory,x => new object[] { x.SourceSystemPassword, x.ServiceAuthInfo });

        }

        protected override WsConnectionItem CreateModel(WsConnectionItem item)
        {
            var mapped = _mapper.Map<WsConnectionModel>(item);

            // When connection is master security connection
            // Get Available Master Security Connections

            var connectionService = _dalServiceFactory.GetWsConnectionService();
            // The connection itself is excluded, and the list is sorted by title ignoring case, so
            // "beta" and "Alpha" come out as Alpha, beta.
            var availableMasterSecurityConnections = connectionService.GetAll()
                                                                      .Where(x => x.Id != mapped.Id && x.MasterSecurityConnectionId == 0) // Connections with MasterSecurityConnectionId > 0 cannot be used as MSC
                                                                      .OrderBy(x => x.Title, StringComparer.OrdinalIgnoreCase);


            _passwordObfuscator.Obfuscate(mapped);

            var discoveryData = SerializationHelpers.Deserialize<DiscoveryInfo>(mapped.WsDiscoveryXml);

            var connectorModel = new WsConnectorModel(discoveryData, mapped.ServicePath);
            // The data-store value is turned into a string and deserialized; a null result becomes
            // an empty array, so DataStores on the returned model is never null.
            var result =
                (DataStoreInfoReturn) CommonFunctions.DeSerialize(
                    CommonMethods.MyToString(mapped.GetWSDataStoreValue()),
                    typeof(DataStoreInfoReturn));
            if (result == null)
                result = new DataStoreInfoReturn { DataStores = new DataStoreInfo[] { } };


            mapped.ConnectorDiscoveryData = connectorModel;
            // Only Id, Title and Type of each candidate are sent to the client.
            mapped.AvailableMasterSecurityConnections = availableMasterSecurityConnections.Select(x => new BasicInfoConnectionItem { Id = x.Id, Title = x.Title, Type = x.Type }).ToList();
            mapped.DataStores = result.DataStores;
            return mapped;
        }

        #region Controller Actions
        /// <summary>
        /// Declared with new to hide the base Get and give it this route.
        /// </summary>
        [Route("{id}")]
        [HttpGet]
        public new WsConnectionItem Get([FromUri] int id)
        {
            return base.Get(id);
        }

        [HttpGet]
		[Route("{id}/clone")]
        public WsConnectionModel CloneContent(int id)
        {
            // get the connection content as SimpleConnectionModel
            var cloneModel = (WsConnectionModel)Get(id);

            // create a clone to avoid reference of the passed in object
            var cloneString = JsonConvert.SerializeObject(cloneModel);
            // The JSON round trip yields an object independent of the one Get returned, so the
            // edits below do not touch it.
            var cloneConModel = JsonConvert.DeserializeObject<WsConnectionModel>(cloneString);

            // The copy gets an empty title and no Id, and records which connection it came from.
            cloneConModel.Title = string.Empty;
            cloneConModel.NullableId = null;
            cloneConModel.IsCloned = true;
            cloneConModel.ClonedConnectionId = id;

            return cloneConModel;
        }

        [HttpGet]
        [Route("")]
        public WsConnectionModel GetTemplate()
        {
            var model = new WsConnectionModel();
            // A target directory created with a null connection supplies the default mapping
            // scripts; each line creates its own instance.
            model.UserMappingScript = TargetDirectoryFactory.Create(_dalServiceFactory, null).DefaultUserMappingScript;
            model.GroupMappingScript = TargetDirectoryFactory.Create(_dalServiceFactory, null).DefaultGroupMappingScript;
            // When connection is master security connection
            // Get Available Master Security Connections

            var connectionService = _dalServiceFactory.GetWsConnectionService();
            // Unlike CreateModel, no Id is excluded here: a new connection has no Id to exclude.
            var availableMasterSecurityConnections = connectionService.GetAll()
                                                                      .Where(x => x.MasterSecurityConnectionId == 0) // Connections with MasterSecurityConnectionId > 0 cannot be used as MSC
                                                                      .OrderBy(x => x.Title, StringComparer.OrdinalIgnoreCase);

            model.AvailableMasterSecurityConnections = availableMasterSecurityConnections.Select(x => new BasicInfoConnectionItem { Id = x.Id, Title = x.Title, Type = x.Type }).ToList();

            return model;
        }

        [Route("{id}")]
        [HttpPut]
        public WsConnectionItem Update([FromUri] int id, [FromBody] WsConnectionModel model)
        {
            // Read before any change so the audit entry can compare old and new states.
            var existingItem = Get(id);

            _passwordObfuscator.Deobfuscate(model);
            _passwordEncryptor.Encrypt(model);
            UpdateHiddenProperties(model);

            var newConnection = new SourceSystemConnection(model, _dalServiceFactory);


            var mapped = CreateModel(base.Update(id, model));

            // Re-read after the save so the audit entry holds the persisted state, not only what
            // the client sent.
            var wsConnectionItemAfterUpdate = Get(id);
            LogAction(_auditLogService, existingItem, wsConnectionItemAfterUpdate, model, "User has updated connection settings.", true);
            return mapped;
        }

        private void UpdateHiddenProperties(WsConnectionModel model)
        {
            // The client's DataStores list is serialized into WSDataStoreValue, the same field
            // CreateModel parses back when reading.
            var result = new DataStoreInfoReturn() { DataStores = model.DataStores };
            model.WSDataStoreValue = CommonFunctions.Serialize(result);

            //set connectionItem.ChangeLogPattern from WsDiscoveryXml

            var val = SerializationHelpers.Deserialize<DiscoveryInfo>(model.WsDiscoveryXml);


            // When the discovery data says changes are tracked by ID only, the pattern is
            // "[SPW_ID]"; otherwise the sub-ID is appended as "[SPW_ID];#[SPW_SUBID]".
            model.ChangeLogPattern = val.CheckForChangeBasedOnIDOnly ? "[SPW_ID]" : "[SPW_ID];#[SPW_SUBID]";

        }


        #endregion

    }
}
