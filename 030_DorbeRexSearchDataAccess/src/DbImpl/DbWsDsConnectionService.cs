/*
 * Limits GetAll to rows whose Type is "WebService Dataset Connection", passing that value as a
 * parameter to the inherited filter query.
 */
using System.Collections.Generic;
using Microsoft.Data.SqlClient;

namespace DorbeRex.Search.DataAccess.DbImpl
{
    internal class DbWsDsConnectionService : DbDsConnectionService<WsDatasetConnectionItem>
    {
        public DbWsDsConnectionService(string connectionString) : base(connectionString)
        {
        }

        public override ICollection<WsDatasetConnectionItem> GetAll()
        {
            return GetByFilter("WHERE Type = @type", new SqlParameter("@type", "WebService Dataset Connection"));
        }
    }
}
