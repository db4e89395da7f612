/*
 * A read-only Web API endpoint that builds a ContentConnectionItem for one stored web-service
 * connection by combining its saved discovery XML, its saved data-store XML and its type mappings.
 * Get hands the id to the base controller, and CreateModel is the override that builds the
 * returned model. Repositories and their types become a nested tree of ConnectorContentType nodes.
 * The discovery flags decide which field names are offered. CreateItem throws
 * NotSupportedException, so a model can never be turned back into a stored item here.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Http;
using RallaRen.Search.WebApp.Controllers.Common;
using RallaRen.Search.WebApp.Models;
using DorbeRex.Search.Common;
using DorbeRex.Search.DataAccess;
using DorbeRex.Search.Service.Interfaces.V4;
using DorbeRex.Toolkit.Common;
using DInfo = DorbeRex.Search.Service.Interfaces.DInfo;

namespace RallaRen.Search.WebApp.Controllers
{
    [RoutePrefix("api/content-connection")]
    public class WsContentConnectionsController : ControllerBase2<WsConnectionItem, ContentConnectionItem>
    {
        /// <summary>
        /// Kept because CreateModel needs the factory to build a TypeMappings for each connection
        /// it converts.
        /// </summary>
        private readonly IDalServiceFactory _dalServiceFactory;

        /// <summary>
        /// The base receives a delegate, so the connection service is fetched from the factory each
        /// time the base invokes it rather than once here.
        /// </summary>
        public WsContentConnectionsController(IDalServiceFactory dalServiceFactory, IAuditLogService auditLogService)
            : base(() => dalServiceFactory.GetWsConnectionService(), auditLogService, dalServiceFactory)
        {
            _dalServiceFactory = dalServiceFactory;
        }

        [HttpGet]
        [Route("{id}")]
        public new ContentConnectionItem Get([FromUri] int id)
        {
            var result = base.Get(id);
            return result;
        }

        protected override ContentConnectionItem CreateModel(WsConnectionItem item)
        {

            var model = new ContentConnectionItem();
            
            // The same deserialized discovery object feeds both the connector model and the field
            // list below.
            var discoveryInformationFromDatabase = item.WsDiscoveryXml.Deserialize<DiscoveryInfo>();

            var serviceConnectedModel = new WsConnectorModel(discoveryInformationFromDatabase, item.ServicePath);

            var mapping = new TypeMappings(_dalServiceFactory, item.Id);

            // When the stored data-store value deserializes to null, an empty DataStores array is
            // used instead, so model.DataStores is never null from this path.
            var dataStoreInfoReturnObject = (DataStoreInfoReturn)
                                     CommonFunctions.DeSerialize(item.GetWSDataStoreValue().MyToString(),
                                         typeof(DataStoreInfoReturn)) ??
                                     new DataStoreInfoReturn()
                                     {
                                         DataStores = new DataStoreInfo[] {}
                                     };

            model.ConnectorDiscoveryData = serviceConnectedModel;
            model.ConnectorContentTypes = BuildConnectorContentTypes(mapping);
            model.AvailableItemFields = GetItemColumns(discoveryInformationFromDatabase, mapping);
            model.AvailableItemExtensionFields = new[] {"SPW_FILEEXTENSION"};
            model.DataStores = dataStoreInfoReturnObject.DataStores;
            
            return model;
        }

        protected override WsConnectionItem CreateItem(ContentConnectionItem model)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Builds one top node per repository, sorted by name, whose children are the repository's
        /// root types (ParentTypeId equal to ""). The overload below then fills the deeper levels.
        /// For example, repository R with type A (parent "") and type B (parent A's SourceId)
        /// yields R &gt; A &gt; B.
        /// </summary>
        private static List<ConnectorContentType> BuildConnectorContentTypes(TypeMappings mapping)
        {
            var repositories = mapping.GetRepositoriesForConnection();
            var connectorContentTypes = new List<ConnectorContentType>();

            foreach (var repository in repositories.OrderBy(x => x.Name))
            {
                var types = mapping.GetTypesByRepository(repository.SourceId);
                var rootTypes = types.Where(x => x.ParentTypeId == "")
                                     .Select(x => new ConnectorContentType
                                                  {
                                                      Id = x.SourceId,
                                                      Title = x.Name,
                                                      Items = new List<ConnectorContentType>()
                                                  }).ToList();

                var connectorContentType = new ConnectorContentType
                                           {
                                               Id = repository.SourceId,
                                               Title = repository.Name,
                                               Items = rootTypes
                                           };
                connectorContentTypes.Add(connectorContentType);
                
                BuildConnectorContentTypes(types, connectorContentType);
            }

            return connectorContentTypes;
        }

        /// <summary>
        /// Walks depth-first. Each node in parent.Items receives the types whose ParentTypeId
        /// exactly equals its Id, and the call then recurses into that node. The whole type
        /// collection is scanned once per node.
        /// </summary>
        private static void BuildConnectorContentTypes(ICollection<TypeDefinition> types,
                                                       ConnectorContentType parent)
        {
            foreach (var currentParent in parent.Items)
            {
                var childTypes = types.Where(x => x.ParentTypeId == currentParent.Id)
                                      .Select(x => new ConnectorContentType()
                                                   {
                                                       Id = x.SourceId,
                                                       Title = x.Name,
                                                       Items = new List<ConnectorContentType>()
                                                   });

                // AddRange runs the deferred query, so the children exist before the recursive
                // call iterates them.
                currentParent.Items.AddRange(childTypes);

                BuildConnectorContentTypes(types, currentParent);
            }
        }

        /// <summary>
        /// The field list starts from the default internal attributes plus the ACL field.
        /// Datastore-specific names are added when the DataStores flag is set, and metadata
        /// definition names are added when the Types flag is set.
        /// </summary>
        private static ICollection<string> GetItemColumns(DiscoveryInfo Discovery, TypeMappings typeMappings)
        {
            var columns = InternalAttributes.DefaultInternalAttributes;
            columns.Add("escbase_itemaclsddl");
            // The DataStores flag is read through the DInfo type, so the object is cast before the
            // check.
            if (((DInfo)Discovery).DataStores)
            {
                columns.AddRange(InternalAttributes.DatastoreConnectorSpecificPrefixedConstants);
            }

            if (Discovery.Types)
            {
                columns.AddRange(typeMappings.GetMetadataDefinitions("", 0, Discovery.TypesFilter)
                                             .Select(x => x.Name));
            }

            // Distinct keeps one entry per name, e.g. a metadata field that shares its name with
            // an internal attribute appears only once.
            return columns.Distinct().ToList();
        }
    }
}
