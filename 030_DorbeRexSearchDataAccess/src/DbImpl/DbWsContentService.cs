/*
 * Fixes the generic content service to WsContentItem and only forwards the connection string.
 */
namespace DorbeRex.Search.DataAccess.DbImpl
{
    internal class DbWsContentService : DbContentService<WsContentItem>
    {
        public DbWsContentService(string connectionString) : base(connectionString)
        {
        }
    }
}
