/*
 * Limits GetAll to the rows whose Type is "Dataset SQL Connection", passing that value as a
 * parameter to the inherited filter query.
 */
using System.Collections.Generic;
using Microsoft.Data.SqlClient;

namespace DorbeRex.Search.DataAccess.DbImpl
{
    internal class DbSqlDsConnectionService : DbDsConnectionService<SqlDatasetConnectionItem>
    {
        public DbSqlDsConnectionService(string connectionString) : base(connectionString)
        {
        }

        public override ICollection<SqlDatasetConnectionItem> GetAll()
        {
            return GetByFilter("WHERE Type = @type", new SqlParameter("@type", "Dataset SQL Connection"));
        }
    }
}
