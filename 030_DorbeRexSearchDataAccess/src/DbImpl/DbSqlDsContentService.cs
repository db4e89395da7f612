/*
 * Fixes the generic dataset content service to SqlDatasetContentItem and passes the connection
 * string to the base unchanged.
 */
using Microsoft.EntityFrameworkCore;

namespace DorbeRex.Search.DataAccess.DbImpl
{
    internal class DbSqlDsContentService : DbDsContentService<SqlDatasetContentItem>
    {
        public DbSqlDsContentService(string connectionString) : base(connectionString)
        {
        }
    }
}
