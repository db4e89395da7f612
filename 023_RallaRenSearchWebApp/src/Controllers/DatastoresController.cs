/*
 * Exposes the datastores of a connection as paged OData reads, single reads, updates and patches,
 * plus bulk actions that apply to every datastore of one connection. Reads, updates and patches go
 * through QueryableControllerBase2, which is given the datastore service as a factory delegate;
 * this class adds audit logging around the calls that change data. The purge, activate-all and
 * deactivate-all actions call the datastore service directly with the connection id and log only
 * that id.
 */
using System.Web.Http;
using Microsoft.AspNet.OData;
using Microsoft.AspNet.OData.Query;
using Newtonsoft.Json.Linq;
using DorbeRex.Search.DataAccess;
using RallaRen.Search.WebApp.Configuration;
using RallaRen.Search.WebApp.Controllers.Common;
using DorbeRex.Search.Logging;
using RallaRen.Search.WebApp.Models.Facade;

namespace RallaRen.Search.WebApp.Controllers
{
    [Route("api/connections/{id}/datastores")]
    public class DatastoresController : QueryableControllerBase2<DatastoreItem>
    {
        private readonly IDalServiceFactory _dalServiceFactory;
        private readonly IAuditLogService _auditLogService;

        /// <summary>
        /// The base class receives a delegate rather than a ready service instance.
        /// </summary>
        public DatastoresController(IDalServiceFactory dalServiceFactory, IAuditLogService auditLogService) : base(() => dalServiceFactory.GetDatastoreService(), auditLogService, dalServiceFactory)
        {
            _dalServiceFactory = dalServiceFactory;
            _auditLogService = auditLogService;
        }

        /// <summary>
        /// Items are returned as they are, with no mapping to another model type.
        /// </summary>
        protected override DatastoreItem CreateModel(DatastoreItem item)
        {
            return item;
        }

        /// <summary>
        /// Gets the Datastores
        /// </summary>
        public override PageResult<DatastoreItem> GetPage(ODataQueryOptions<DatastoreItem> options)
        {
            return base.GetPage(options);
        }

        /// <summary>
        /// Gets the Datastore by id.
        /// </summary>
        [Route("api/connections/{connectionId}/datastores/{id}")]
        public override DatastoreItem Get(int id)
        {
            return base.Get(id);
        }
        
        

        /// <summary>
        /// Updates the Datastore with specified ID.
        /// </summary>
        [HttpPut]
        [Route("api/connections/{connectionId}/datastores/{id}")]
        public override DatastoreItem Update([FromUri]int id, [FromBody] DatastoreItem model)
        {
            // The current state is read first so the audit entry can pair it with the result of
            // the update.
            var oldItem = Get(id);
            var updatedItem = CreateModel(base.Update(id, model));

            this.LogAction(this._auditLogService, oldItem, updatedItem, model, "Request logged because of a triggered update on a datastore.", true);
            return updatedItem;
        }
        
        
        [HttpPost]
        [Route("api/connections/{connectionId}/datastores/actions/purge")]
        public void PurgeAction([FromUri] int connectionId)
        {
            var srv = _dalServiceFactory.GetDatastoreService();
            // Every datastore of the connection is deleted in one call; the audit entry keeps only
            // the connection id, not the deleted items.
            srv.DeleteByConnectionId(connectionId);
            this.LogAction(this._auditLogService, null, null, connectionId, "Request logged because of a triggered purge on datastores.", false);
        }

        [HttpPost]
        [Route("api/connections/{connectionId}/datastores/actions/activateAll")]
        public void ActivateAllAction([FromUri] int connectionId)
        {
            SetActiveStatusForDatastores(connectionId, true);
            this.LogAction(this._auditLogService, null, null, connectionId, "Request logged because of a triggered activation of all datastores.", false);
        }

        [HttpPost]
        [Route("api/connections/{connectionId}/datastores/actions/deactivateAll")]        
        public void DeactivateAllAction([FromUri] int connectionId)
        {
            SetActiveStatusForDatastores(connectionId, false);
            this.LogAction(this._auditLogService, null, null, connectionId, "Request logged because of a triggered deactivation of all datastores.", false);
        }

        [HttpPatch]
        [Route("api/connections/{connectionId}/datastores/{id}")]
        public override DatastoreItem Patch(int id, JObject patch)
        {
            // This read happens before base.Patch, so oldItem holds the state before the patch.
            var oldItem = Get(id);
            var updatedItem = base.Patch(id, patch);

            this.LogAction(this._auditLogService, oldItem, updatedItem, id, "Request logged because of a triggered patch on a datastore.", false);
            return updatedItem;
        }



        /// <summary>
        /// Shared by both bulk activation actions; the flag chooses between activating and
        /// deactivating every datastore of the connection.
        /// </summary>
        private void SetActiveStatusForDatastores(int connectionId, bool activate)
        {
            var srv = _dalServiceFactory.GetDatastoreService();
            srv.ToggleDatastoresActiveStatus(activate, connectionId);
        }
    }


}
