/*
 * Adds a datastore-sync flag and a master security connection title to ConnectionItem.
 */
using DorbeRex.Search.DataAccess;

namespace RallaRen.Search.WebApp.Models
{
    public class ConnectionModel: ConnectionItem
    {
		public bool SupportsDatastoresSync { get; set; }
        public string MasterSecurityConnectionTitle { get; set; }
    }
}
