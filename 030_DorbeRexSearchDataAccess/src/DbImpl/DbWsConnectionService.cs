/*
 * Limits GetAll to rows whose Type is "WebService Connection", passing that value as a parameter
 * to the inherited filter query.
 */
using System.Collections.Generic;
using Microsoft.Data.SqlClient;

namespace DorbeRex.Search.DataAccess.DbImpl
{
    internal class DbWsConnectionService : DbConnectionService<WsConnectionItem>
    {
        public DbWsConnectionService(string connectionString) : base(connectionString)
        {
        }

        public override ICollection<WsConnectionItem> GetAll()
        {
            return GetByFilter("WHERE Type = @type", new SqlParameter("@type", "WebService Connection"));
        }
    }
}
