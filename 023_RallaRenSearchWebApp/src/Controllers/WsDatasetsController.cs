/*
 * Serves REST endpoints under api/ws-datasets for web-service dataset content items, with storage
 * handled by the base controller through the content service. Before Create and Update save an
 * item, RetrieveDatasetParameters loads the item's connection and parses its discovery XML. It
 * then asks a connector built from the connection's ServicePath for the parameter names, and these
 * replace item.Parameters. CreateModel and GetTemplate add a title-sorted list of the available
 * connections. Update is the only action here that calls LogAction.
 */
using AutoMapper;
using RallaRen.Search.WebApp.Controllers.Common;
using RallaRen.Search.WebApp.Models;
using DorbeRex.Search.DataAccess;
using DorbeRex.Search.Logging;
using DorbeRex.Search.Service;
using DorbeRex.Search.Service.Interfaces.V4;
using System;
using System.Linq;
using System.Web.Http;
using static DorbeRex.Search.Service.Interfaces.V4.BoolPair;
using static DorbeRex.Search.Service.Interfaces.V4.ChoicePair;
using static DorbeRex.Search.Service.Interfaces.V4.StringPair;
using CustomParameter = DorbeRex.Search.Service.Interfaces.CustomParameter;
using StringParameter = DorbeRex.Search.Service.Interfaces.StringParameter;
using ConnectorFactory = DorbeRex.Search.Service.Interfaces.ConnectorFactory;

namespace RallaRen.Search.WebApp.Controllers
{
    [RoutePrefix("api/ws-datasets")]
    public class WsDatasetsController : ControllerBase2<WsDatasetContentItem>
    {
        private static readonly ILogger _logger = LogManager.GetLogger(typeof(WsDatasetsController));

        private readonly IMapper _mapper;

        private readonly IDalServiceFactory _dalServiceFactory;
        private readonly IAuditLogService _auditLogService;

        public WsDatasetsController(IDalServiceFactory dalServiceFactory, IAuditLogService auditLogService) : base(() => dalServiceFactory.GetWsDsContentService(), auditLogService, dalServiceFactory)
        {
            _dalServiceFactory = dalServiceFactory;
            _auditLogService = auditLogService;

            var config = new MapperConfiguration(cfg =>
            {
                cfg.CreateMap<WsDatasetContentItem, WsDatasetModel>()
                    .ForMember(x => x.Id, opt => opt.Ignore());
            });

            _mapper = config.CreateMapper();
        }

        protected override WsDatasetContentItem CreateModel([FromBody] WsDatasetContentItem item)
        {
            var model = _mapper.Map<WsDatasetModel>(item);

            IDsConnectionService<WsDatasetConnectionItem> connectionDalService = _dalServiceFactory.GetWsDsConnectionService();

            var fullCollection = connectionDalService.GetAll();
            // Connections are ordered by title ignoring case, so the titles "beta", "Alpha" and
            // "gamma" come out as Alpha, beta, gamma. Each one then becomes an Id/Title pair.
            var dictItems = fullCollection.OrderBy(x => x.Title, StringComparer.OrdinalIgnoreCase).Select(x => new System.Collections.Generic.KeyValuePair<int, string>(x.Id, x.Title));

            model.AvailableDatasetConnections = dictItems.ToList();

            return model;
        }

        [HttpGet]
        [Route("{id}")]
        public override WsDatasetContentItem Get(int id)
        {
            return base.Get(id);
        }

        [HttpGet]
        [Route("")]
        public WsDatasetContentItem GetTemplate()
        {
            // This is an unsaved template with the default prefix and active flag. CreateModel
            // adds the connection list to it.
            WsDatasetContentItem item = new WsDatasetContentItem
            {
                PropertyPrefix = "ESC_",
                DefaultIsActive = true
            };

            return CreateModel(item);
        }

        [HttpPut]
        [Route("{id}")]
        public override WsDatasetContentItem Update(int id, [FromBody] WsDatasetContentItem item)
        {
            // The state before the update is read first, so the audit entry can record the old and
            // the new values.
            WsDatasetContentItem oldItem = Get(id);

            // Parameters are always fetched again from the web service and never taken from the
            // request. If the service call fails, the update is stopped before anything is saved.
            item.Parameters = RetrieveDatasetParameters(item);
            WsDatasetContentItem result = base.Update(id, item);

            LogAction(_auditLogService, oldItem, result, item, "Request logged because of a triggered update on a webservice dataset.");

            return result;
        }

        [HttpPost]
        [Route("")]
        public override WsDatasetContentItem Create([FromBody] WsDatasetContentItem item)
        {
            item.Parameters = RetrieveDatasetParameters(item);

            return base.Create(item);
        }

        [HttpDelete]
        [Route("{id}")]
        public override void Delete(int id)
        {
            base.Delete(id);
        }

        /// <summary>
        /// Gets the dataset's parameter names by calling the web service behind its connection. It
        /// throws ApplicationException when the service reports an error or returns no values, so
        /// callers never receive an empty array.
        /// </summary>
        private string[] RetrieveDatasetParameters(WsDatasetContentItem item)
        {
            IDsConnectionService<WsDatasetConnectionItem> connectionDalService = _dalServiceFactory.GetWsDsConnectionService();

            var connectionItem = connectionDalService.Get(item.DatasetConnectionId);
            ConnectionInfo ci = CommonServiceMethods.GetConnectionInfo(connectionItem);
            DSDiscoveryInfo dsInfo = SerializationHelpers.Deserialize<DSDiscoveryInfo>(connectionItem.WsDiscoveryXml);

            var model = new WsDsConnectorModel(dsInfo, connectionItem.ServicePath);
            // Takes the id of the first custom parameter in the CustomFunction category. The id
            // stays null if there is no such parameter.
            string customFunctionParamId = model.CustomParameters.FirstOrDefault(x => x.Category == CustomParamCategory.CustomFunction)?.Id;

            object tmpObj;
            // The selected function is the item's value for that id, cast to string. It is null
            // when no such parameter exists or the item holds no value for it, and in that case
            // the Params call receives null.
            var selectedCustomFunction =
                customFunctionParamId is not null && item.CustomParameterValues.TryGetValue(customFunctionParamId, out tmpObj) ?
                (string)tmpObj :
                null;

            // Builds a typed pair for each content parameter in the discovery data, and treats a
            // null ContentParams as empty. The indexer needs a value for every key.
            // ConstructCustomParameterValue throws for unsupported types or for values of the
            // wrong type.
            System.Collections.Generic.List<CustomPair> customParamCollection = (dsInfo.ContentParams ?? Array.Empty<CustomParameterPair>()).Select(x =>
            ConstructCustomParameterValue(x.Value, x.Key, item.CustomParameterValues[x.Key])).ToList();

            IDatasetConnector dsConnector = ConnectorFactory.CreateDatasetConnector<IDatasetConnector>(connectionItem.ServicePath);
            // This is called with TraceLevel.Trace. Any trace info that comes back is logged at
            // debug level.
            var paramsResult = dsConnector.Params(ci, selectedCustomFunction, TraceLevel.Trace);
            if (paramsResult.TraceInfo != null)
            {
                _logger.Debug("Web service GetParams call trace: {0}.", paramsResult.TraceInfo);
            }
            if (paramsResult.Error)
            {
                throw new ApplicationException("Web service returned error: " + paramsResult.ErrorMsg);
            }
            else if (paramsResult.Values == null || paramsResult.Values.Length == 0)
            {
                throw new ApplicationException("Web service returned no parameters.");
            }
            return paramsResult.Values;
        }

        /// <summary>
        /// Maps a parameter definition to the pair type that matches it. String and choice values
        /// are cast to string, and bool values to bool. A value of the wrong runtime type raises
        /// InvalidCastException, and a null value for a bool raises NullReferenceException. Any
        /// other definition type raises ArgumentException.
        /// </summary>
        public static CustomPair ConstructCustomParameterValue(CustomParameter cp, string customParameterKey, object customParameterValue)
        {
            switch (cp)
            {
                case StringParameter _:
                    return new StringPair(customParameterKey, (string)customParameterValue);
                case BoolParameter _:
                    return new BoolPair(customParameterKey, (bool)customParameterValue);
                case ChoiceParameter _:
                    return new ChoicePair(customParameterKey, (string)customParameterValue);
                default:
                    throw new ArgumentException("Unsupported custom parameter type '" + cp.GetType().FullName + "'", nameof(cp));
            }
        }
    }
}
