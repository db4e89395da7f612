/*
 * Fixes the generic dataset content service to WsDatasetContentItem and passes the connection
 * string to the base unchanged.
 */
using Microsoft.EntityFrameworkCore;

namespace DorbeRex.Search.DataAccess.DbImpl
{
    internal class DbWsDsContentService : DbDsContentService<WsDatasetContentItem>
    {
        public DbWsDsContentService(string connectionString) : base(connectionString)
        {
        }
    }
}
