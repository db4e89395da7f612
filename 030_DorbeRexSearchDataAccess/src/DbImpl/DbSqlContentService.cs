/*
 * Fixes the generic content service to SqlContentItem and passes the connection string to the base
 * unchanged.
 */
using Microsoft.EntityFrameworkCore;

namespace DorbeRex.Search.DataAccess.DbImpl
{
    internal class DbSqlContentService : DbContentService<SqlContentItem>
    {
        public DbSqlContentService(string connectionString) : base(connectionString)
        {
        }
    }
}
