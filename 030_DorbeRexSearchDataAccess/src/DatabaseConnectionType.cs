/*
 * Which database a connection points to: configuration, cache or Sql.
 */
namespace DorbeRex.Search.DataAccess
{
    public enum DatabaseConnectionType
    {
        ConfigurationDatabase = 0,
        CacheDatabase = 1,
        Sql = 2
    }
}
