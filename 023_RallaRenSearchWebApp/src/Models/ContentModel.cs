/*
 * View models for content and dataset editing that extend service items with collections of
 * selectable connections, destinations, datasets and cache databases. Constructors give some of
 * these collections empty starting values and leave the others null until filled.
 */
using System.Collections.Generic;
using System.Web;
using DorbeRex.Search.DataAccess;
using DorbeRex.Search.Service.Interfaces.V4;

namespace RallaRen.Search.WebApp.Models
{
    public class SqlContentModel : SqlContentItem
    {
        /// <summary>
        /// The three starting values are zero-length arrays, which are fixed-size through
        /// ICollection, so callers must assign a new collection rather than call Add;
        /// AvailableCacheDatabases stays null.
        /// </summary>
        public SqlContentModel()
        {
            this.AvailableConnections  = new BasicInfoConnectionItem[0];
            this.AvailableDatasets     = new DsContentItem[0];
            this.AvailableDestinations = new ContentTargetItem[0];
        }

        public ICollection<BasicInfoConnectionItem> AvailableConnections { get; set; }
        public ICollection<ContentTargetItem> AvailableDestinations { get; set; }
        public ICollection<DatabaseConnectionItem> AvailableCacheDatabases { get; set; }
        public ICollection<DsContentItem> AvailableDatasets { get; set; }
    }

    public class WsContentModel : WsContentItem
    {
        /// <summary>
        /// Fixed captions for unstructured data handling; DefaultUnstructuredDataOption below is
        /// the third of them.
        /// </summary>
        public List<string> UnstructuredDataOptions = new List<string>
                                                      {
                                                          "None (metadata only)",
                                                          "Text (database columns)",
                                                          "File (network share)",
                                                          "File (create zip)"
                                                      };
        public string DefaultUnstructuredDataOption = "File (network share)";

        public WsContentModel()
        {
            this.AvailableConnections  = new BasicInfoConnectionItem[0];
            this.AvailableDestinations = new ContentTargetItem[0];
            // Cache database connections start as a growable list, unlike the array-backed
            // collections above; AvailableDatasets stays null.
            this.AvailableCacheDatabaseConnections = new List<DatabaseConnectionItem>();
        }
        public ICollection<BasicInfoConnectionItem> AvailableConnections { get; set; }
        public ICollection<ContentTargetItem> AvailableDestinations { get; set; }
        public List<DatabaseConnectionItem> AvailableCacheDatabaseConnections { get; set; }
        public ICollection<DsContentItem> AvailableDatasets { get; set; }
        public bool IsMaxPageSizeSupported { get; set; }
    }

    public class WsDatasetConnectionModel : WsDatasetConnectionItem
    {
        public WsDatasetConnectionModel()
        { }

        public WsDsConnectorModel ConnectorDiscoveryData { get; set; }
    }

    public class WsDatasetModel : WsDatasetContentItem
    {
        public WsDatasetModel()
        {
            // Starts as an empty growable list of int-string pairs, so callers can add entries
            // without assigning a new collection.
            this.AvailableDatasetConnections = new List<KeyValuePair<int, string>>();
        }

        public ICollection<KeyValuePair<int, string>>  AvailableDatasetConnections { get; set; }
    }
}
