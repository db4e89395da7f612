/*
 * Pairs a database connection with a configuration-database flag and the operation to perform on
 * it.
 */
using DorbeRex.Search.DataAccess;

namespace RallaRen.Search.WebApp.Models
{
    public class DatabaseConnectionModel
    {
        public DatabaseConnectionItem DatabaseInfo { get; set; }

        public bool IsConfigurationDb { get; set; }

        public DatabaseOperation Operation { get; set; }
    }
}
