/*
 * Exposes REST endpoints under api/ws-dataset-connections for web-service dataset connections,
 * with storage handled by the base controller through the connection service from the factory.
 * Before a write is saved, the password field goes through two helpers. CreateModel builds the
 * outgoing model and its connector discovery data. Update, Create and Delete each call LogAction
 * for the audit log.
 */
using AutoMapper;
using RallaRen.Search.WebApp.Controllers.Common;
using RallaRen.Search.WebApp.Models;
using RallaRen.Search.WebApp.Util;
using DorbeRex.Search.DataAccess;
using DorbeRex.Search.DataAccess.EncryptorUtil;
using DorbeRex.Search.Service;
using System.Web.Http;

namespace RallaRen.Search.WebApp.Controllers
{
    [RoutePrefix("api/ws-dataset-connections")]
    public class WsDatasetConnectionsController : ControllerBase2<WsDatasetConnectionItem>
    {
        private readonly IMapper _mapper;
        private readonly PasswordObfuscator<WsDatasetConnectionItem> _passwordObfuscator;
        private readonly PasswordEncryptor<WsDatasetConnectionItem> _passwordEncryptor;
        private IAuditLogService _auditLogService;

        /// <summary>
        /// Both password helpers get the same two lambdas: one selects WSPasswordValue as the field
        /// to process, the other reloads the stored record by the item's Id.
        /// </summary>
        public WsDatasetConnectionsController(IDalServiceFactory dalServiceFactory, IAuditLogService auditLogService) : base(() => dalServiceFactory.GetWsDsConnectionService(), auditLogService, dalServiceFactory)
        {
            var config = new MapperConfiguration(cfg =>
            {
                // Id is excluded from the mapping, so the model's Id is not copied from the item.
                cfg.CreateMap<WsDatasetConnectionItem, WsDatasetConnectionModel>()
                    .ForMember(x => x.Id, opt => opt.Ignore());
            });

            _mapper = config.CreateMapper();
            _auditLogService = auditLogService;

            _passwordObfuscator = new PasswordObfuscator<WsDatasetConnectionItem>(x => new object[] { x.WSPasswordValue },
                x => dalServiceFactory.GetWsDsConnectionService().Get(x.Id));
            _passwordEncryptor = new PasswordEncryptor<WsDatasetConnectionItem>(x => new object[] { x.WSPasswordValue },
                x => dalServiceFactory.GetWsDsConnectionService().Get(x.Id));
        }

        protected override WsDatasetConnectionItem CreateModel([FromBody] WsDatasetConnectionItem item)
        {
            var model = _mapper.Map<WsDatasetConnectionModel>(item);

            // The password helper runs on the mapped copy, not on the incoming item, before the
            // model is returned.
            _passwordObfuscator.Obfuscate(model);

            // The stored discovery XML is parsed into DSDiscoveryInfo and combined with
            // ServicePath to build the connector data attached to the model.
            var disoveryInfo = SerializationHelpers.Deserialize<DorbeRex.Search.Service.Interfaces.V4.DSDiscoveryInfo>(model.WsDiscoveryXml);
            model.ConnectorDiscoveryData = new WsDsConnectorModel(disoveryInfo, model.ServicePath);

            return model;
        }

        [HttpGet]
        [Route("{id}")]
        public override WsDatasetConnectionItem Get(int id)
        {
            return base.Get(id);
        }

        [HttpPut]
        [Route("{id}")]
        public override WsDatasetConnectionItem Update(int id, [FromBody] WsDatasetConnectionItem item)
        {
            // The state before the update is read first, so the audit entry can hold both the old
            // and the new values.
            WsDatasetConnectionItem oldItem = Get(id);

            // The password first goes back through the helper used in CreateModel and is then
            // encrypted, so the encryptor works on the value that step produces.
            _passwordObfuscator.Deobfuscate(item);
            _passwordEncryptor.Encrypt(item);

            WsDatasetConnectionItem result = base.Update(id, item);

            LogAction(_auditLogService, oldItem, result, item, "Request logged because of a triggered update on a webservice dataset connection.");

            return result;
        }

        [HttpPost]
        [Route("")]
        public override WsDatasetConnectionItem Create([FromBody] WsDatasetConnectionItem item)
        {
            _passwordEncryptor.Encrypt(item);

            // Creation is logged before the item is saved, so there is no old or resulting item
            // yet and both are passed as null.
            LogAction(_auditLogService, null, null, item, "Request logged because of a triggered create on a webservice dataset connection.", false);

            return base.Create(item);
        }

        [HttpDelete]
        [Route("{id}")]
        public override void Delete(int id)
        {
            // Only the id is logged, and this happens before the delete runs.
            LogAction(_auditLogService, null, null, id, "Request logged because of a triggered delete on a webservice dataset connection.", false);

            base.Delete(id);
        }
    }
}
