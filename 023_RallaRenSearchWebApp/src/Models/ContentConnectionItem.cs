/*
 * Describes a content connection: title and type, connector discovery data, connector content
 * types, datastores, and the field names available on items and on item extensions.
 */
using DorbeRex.Search.DataAccess;
using System.Collections.Generic;
using DorbeRex.Search.Service.Interfaces.V4;

namespace RallaRen.Search.WebApp.Models
{
    public class ContentConnectionItem : ItemBase
    {
        public ContentConnectionItem()
        {

        }

        public string Title { get; set; }

        public string Type { get; set; }

        public WsConnectorModel ConnectorDiscoveryData { get; set; }
	    
        public List<ConnectorContentType> ConnectorContentTypes { get; set; }
	
        public DataStoreInfo[] DataStores { get; set; }

        public ICollection<string> AvailableItemFields { get; set; }

        public ICollection<string> AvailableItemExtensionFields { get; set; }
    }
}
