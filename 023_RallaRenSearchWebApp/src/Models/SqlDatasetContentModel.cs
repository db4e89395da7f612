/*
 * Adds to the SQL dataset content item the connections a user can choose from.
 */
using System.Collections.Generic;
using System.Web;
using DorbeRex.Search.DataAccess;

namespace RallaRen.Search.WebApp.Models
{
    public class SqlDatasetContentModel : SqlDatasetContentItem
    {
        public SqlDatasetContentModel()
        {
            // An empty fixed-size array keeps this non-null, but Add on it throws until a new
            // collection is assigned.
            AvailableConnections = new DsConnectionItem[] { };
        }

        public ICollection<DsConnectionItem> AvailableConnections { get; set; }
    }
}
