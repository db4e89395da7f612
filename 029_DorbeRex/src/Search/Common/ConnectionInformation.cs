/*
 * Plain holder for one database connection's settings: connection string, login, database and
 * server names, provider type and connectivity mode.
 */
using DorbeRex.Search.DataAccess;

namespace DorbeRex.Search.Common
{
public class ConnectionInformation
{
    public string ConnectionString { get; set; }
    public LoginInformation DBLogin { get; set; }
    public string DatabaseName { get; set; }
    public string ServerName { get; set; }
    public DbProviderType DataProvider { get; set; }
    public ConnectivityMode ConnectivityMode { get; set; }
}
}
