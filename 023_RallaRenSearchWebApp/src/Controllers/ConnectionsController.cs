/*
 * Serves the connections REST API: listing, create, update and delete of connection records, plus
 * export of one connection as a JSON download and import from a posted body. Generic CRUD is
 * delegated to ControllerBase2 through a connection-service delegate; this class adds an audit log
 * entry after each write, export and import. It maps items to ConnectionModel for listing and
 * turns a content-source foreign key violation on delete into a readable message. GetAll must call
 * RefreshAllConnections before CreateModel, because CreateModel looks up master security
 * connection titles in the _allConnections list that the refresh fills.
 */
using DorbeRex.Search.DataAccess;
using DorbeRex.Search.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Web.Http;
using System.Web.Http.Filters;
using AutoMapper;
using RallaRen.Search.WebApp.Controllers.Common;
using RallaRen.Search.WebApp.Models;
using RallaRen.Search.WebApp.Util;
using DorbeRex.Search.Service;
using DorbeRex.Search.Service.Interfaces.V4;

namespace RallaRen.Search.WebApp.Controllers
{
    [RoutePrefix("api/connections")]
    public class ConnectionsController : ControllerBase2<ConnectionItem>
    {
        private readonly IMapper _mapper;
        private readonly IDalServiceFactory _dalServiceFactory;
        private readonly IAuditLogService _auditLogService;

        /// <summary>
        /// The base class receives a lambda rather than a service instance, so it can ask the
        /// factory for the connection service itself.
        /// </summary>
        public ConnectionsController(IDalServiceFactory dalServiceFactory, IAuditLogService auditLogService)
            : base(() => dalServiceFactory.GetConnectionService(), auditLogService, dalServiceFactory)
        {
            var mapperConfiguration = new MapperConfiguration(cfg =>
            {
                // Id is excluded from the mapping, so the mapped model's Id is left as
                // ConnectionModel sets it instead of being copied from the item.
                cfg.CreateMap<ConnectionItem, ConnectionModel>()
                    .ForMember(x => x.Id, opt => opt.Ignore());
            });

            _mapper = mapperConfiguration.CreateMapper();
            _dalServiceFactory = dalServiceFactory;
            _auditLogService = auditLogService;
        }

        /// <summary>
        /// Filled only by RefreshAllConnections; a new controller instance starts empty, so
        /// CreateModel finds no master titles unless a refresh ran first in that instance.
        /// </summary>
        private List<ConnectionItem> _allConnections = new List<ConnectionItem>();
        private static readonly ILogger _logger = LogManager.GetLogger(typeof(ConnectionsController));

        #region CRUD

        /// <summary>
        /// Maps the item to ConnectionModel and returns it typed as ConnectionItem; the cast back
        /// to ConnectionModel in GetAll relies on the returned object being that mapped model.
        /// </summary>
        protected override ConnectionItem CreateModel(ConnectionItem item)
        {
            var retCon = _mapper.Map<ConnectionModel>(item);

            if (item is WsConnectionItem)
            {
                var model = (WsConnectionItem)item;
                // For web service connections the stored discovery XML is deserialized and
                // wrapped, only to copy whether the connector supports datastore sync onto the
                // model.
                DiscoveryInfo result = SerializationHelpers.Deserialize<DiscoveryInfo>(model.WsDiscoveryXml);
                var wsConnectorModel = new WsConnectorModel(result, model.ServicePath);
                retCon.SupportsDatastoresSync = wsConnectorModel.SupportsDatastoresSync;
            }

            // If the connection is should use different security connection, set the title to be used for the UI
            if (item.MasterSecurityConnectionId != 0)
            {
                // Zero means no master security connection; an id with no match in the cached list
                // gives a null title through FirstOrDefault.
                retCon.MasterSecurityConnectionTitle = (from x in _allConnections
                                                        where x.Id == item.MasterSecurityConnectionId
                                                        select x.Title).FirstOrDefault();
            }

            return retCon;
        }

        [HttpGet]
        [Route("")]
        public IReadOnlyCollection<ConnectionModel> GetAll()
        {
            RefreshAllConnections();
            var connectionService = _dalServiceFactory.GetConnectionService();
            // Sorted case-insensitively by title, so "alpha" comes before "Beta".
            return (from y in connectionService.GetAll().OrderBy(y => y.Title, StringComparer.OrdinalIgnoreCase)
                    select (ConnectionModel)CreateModel(y)).ToList();
        }

        [HttpPost]
        [Route("")]
        public override ConnectionItem Create(ConnectionItem model)
        {
            var retConnItem = base.Create(model);

            LogAction(_auditLogService, null, retConnItem, model, "Request logged because of a triggered create on a connection.");
            return retConnItem;
        }

        [HttpPut]
        [Route("{id}")]
        public override ConnectionItem Update(int id, ConnectionItem model)
        {
            // The previous state is read before the update so the audit entry can record both the
            // old and the new values.
            var oldModel = Get(id);
            var retConnItem = base.Update(id, model);
            LogAction(_auditLogService, oldModel, retConnItem, model, "Request logged because of a triggered update on a connection.", true);
            return retConnItem;
        }

        [HttpDelete]
        [Route("{id}")]
        public void Delete(int id)
        {
            try
            {
                base.Delete(id);
                LogAction(_auditLogService, null, null, id, "Request logged because of a triggered delete on a connection.");
            }
            catch (Microsoft.Data.SqlClient.SqlException exp)
            {
                // Only the foreign key violation against content sources is replaced with a
                // readable exception; every other SQL error is rethrown unchanged by the bare
                // throw.
                if (exp.Message.Contains("The DELETE statement conflicted with the REFERENCE constraint \"FK_ContentSources_ConnectionId\""))
                    throw new Exception("Cannot delete the connection, because it is associated with a content source. Please, delete the content first.");
                throw;
            }
        }
        #endregion CRUD

        #region Export Import

        #region Export
        [HttpGet]
        [Route("{connectionId}/export")]
        public HttpResponseMessage Export(int connectionId)
        {
            try
            {
                var connectionExportImportData =
                    _dalServiceFactory.GetExportImportService().ExportConnection(connectionId);
                var result = new HttpResponseMessage(HttpStatusCode.OK)
                {
                    Content = new StringContent(connectionExportImportData, Encoding.UTF8)
                };
                // The attachment disposition with a file name makes the browser download the JSON
                // as "Exported Connection.json" instead of displaying it.
                result.Content.Headers.ContentDisposition = new ContentDispositionHeaderValue("attachment");
                result.Content.Headers.ContentDisposition.FileName = "Exported Connection.json";

                LogAction(_auditLogService, null, null, connectionId, "Request logged because of a triggered export on a connection.");

                return result;
            }
            catch (Exception ex)
            {
                // Failures are not thrown: the client gets a 500 with an empty body and the reason
                // in an ErrorMessage header, while the full exception goes to the log.
                var result = new HttpResponseMessage(HttpStatusCode.InternalServerError);
                var errormessage = "Unable to export connection.";
                _logger.Error(errormessage, ex);
                result.Headers.Add("ErrorMessage", errormessage + " (" + ex.Message + ")");
                return result;
            }
        }
        #endregion Export

        #region Import
        [HttpPost]
        [Route("import")]
        public void Import(HttpRequestMessage requestMessage)
        {
            try
            {
                _logger.Info("Importing the selected connection.");
                // The body is read synchronously by blocking on the task before the import service
                // is called.
                var result = requestMessage.Content.ReadAsStringAsync();
                result.Wait();
                _dalServiceFactory.GetExportImportService().ImportConnection(result.Result);
                _logger.Info("Selected connection file is imported successfully.");

                // The audit entry is written only after a successful import; failures are logged
                // and rethrown without one.
                LogAction(_auditLogService, null, null, requestMessage, "Request logged because of a triggered import on a connection.");
            }
            catch (Exception ex)
            {
                _logger.Error("Import failed.", ex);
                throw;
            }
        }
        #endregion Import

        #endregion Export Import

        private void RefreshAllConnections()
        {
            var svc = _dalServiceFactory.GetConnectionService();

            _allConnections = (from y in svc.GetAll().OrderBy(y => y.Title, StringComparer.OrdinalIgnoreCase)
                               select y).ToList();
        }
    }
}
