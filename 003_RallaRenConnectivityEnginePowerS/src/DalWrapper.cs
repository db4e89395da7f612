/*
 * Thin data-access helper over the resolved IDalServiceFactory, covering content, dataset content,
 * connections and dataset connections. Readers fetch by numeric id or by title, and one lists all
 * connections; every call asks the factory for a fresh service. Each Save method first clears the
 * item's ids through ResetId. For content and datasets, it can also point the item at another
 * connection before saving.
 */
using DorbeRex.Search.DataAccess;
using System.Collections.Generic;

namespace RallaRen.ConnectivityEngine.PowerShell
{
    internal class DalWrapper
    {
        /// <summary>
        /// Resolved once per wrapper in the constructor and reused by every method.
        /// </summary>
        private readonly IDalServiceFactory _dalServiceFactory;

        public DalWrapper()
        {
            _dalServiceFactory = DependencyInjectionHelper.Resolve<IDalServiceFactory>();
        }

        internal ContentItem GetContent(int id)
        {
            IContentService<ContentItem> service = _dalServiceFactory.GetContentService();
            return service.Get(id);
        }
        internal DsContentItem GetDataset(int id)
        {
            IDsContentService<DsContentItem> service = _dalServiceFactory.GetDsContentService();
            return service.Get(id);
        }
        internal ConnectionItem GetConnection(int id)
        {
            IConnectionService<ConnectionItem> service = _dalServiceFactory.GetConnectionService();
            return service.Get(id);
        }
        /// <summary>
        /// Returns whatever GetAll yields, with no filtering here.
        /// </summary>
        internal ICollection<ConnectionItem> GetConnections()
        {
            IConnectionService<ConnectionItem> service = _dalServiceFactory.GetConnectionService();
            return service.GetAll();
        }
        internal DsConnectionItem GetDatasetConnection(int id)
        {
            IDsConnectionService<DsConnectionItem> service = _dalServiceFactory.GetDsConnectionService();
            return service.Get(id);
        }

        /// <summary>
        /// A connectionId of 0 leaves the item's own ConnectionId untouched; any other value
        /// replaces it.
        /// </summary>
        internal void SaveContent(ContentItem content, int connectionId)
        {
            IContentService<ContentItem> service = _dalServiceFactory.GetContentService();
            // Clearing the ids means the item reaches Save without the id it was read or imported
            // with.
            ResetId(content);
            if (connectionId != 0)
                content.ConnectionId = connectionId;// force association with this connection
            service.Save(content);
        }
        internal void SaveConnection(ConnectionItem connection)
        {
            IConnectionService<ConnectionItem> service = _dalServiceFactory.GetConnectionService();
            ResetId(connection);
            service.Save(connection);
        }
        /// <summary>
        /// Follows the same rules as SaveContent, with DatasetConnectionId as the link that a
        /// connectionId of 0 leaves untouched.
        /// </summary>
        internal void SaveDataset(DsContentItem content, int connectionId)
        {
            IDsContentService<DsContentItem> service = _dalServiceFactory.GetDsContentService();
            ResetId(content);
            if (connectionId != 0)
                content.DatasetConnectionId = connectionId; // force association with this connection
            service.Save(content);
        }
        internal void SaveDatasetConnection(DsConnectionItem connection)
        {
            IDsConnectionService<DsConnectionItem> service = _dalServiceFactory.GetDsConnectionService();
            ResetId(connection);
            service.Save(connection);
        }

        internal ContentItem GetContentByName(string name)
        {
            IContentService<ContentItem> service = _dalServiceFactory.GetContentService();
            return service.GetByTitle(name);
        }
        internal ConnectionItem GetConnectionByName(string name)
        {
            IConnectionService<ConnectionItem> service = _dalServiceFactory.GetConnectionService();
            return service.GetByTitle(name);
        }
        internal DsContentItem GetDatasetByName(string name)
        {
            IDsContentService<DsContentItem> service = _dalServiceFactory.GetDsContentService();
            return service.GetByTitle(name);
        }

        /// <summary>
        /// Both the plain Id and NullableId are cleared, so neither carries the old identity into
        /// Save.
        /// </summary>
        private static void ResetId(ItemBase cfObject)
        {
            cfObject.Id = 0;
            cfObject.NullableId = null;
        }
    }
}
