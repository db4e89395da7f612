/*
 * Lists only the rows whose Type is "Database Connection", passing that value as a SQL parameter
 * to the inherited filter query.
 */
using System.Collections.Generic;
using Microsoft.Data.SqlClient;

namespace DorbeRex.Search.DataAccess.DbImpl
{
    internal class DbSqlConnectionService : DbConnectionService<SqlConnectionItem>
    {
        public DbSqlConnectionService(string connectionString) : base(connectionString) 
        {
        }

        public override ICollection<SqlConnectionItem> GetAll()
        {
            return GetByFilter("WHERE Type = @type", new SqlParameter("@type", "Database Connection"));
        }
    }
}
