namespace DorbeRex.Search.DataAccess
{
    /// <summary>
    /// Keep numbers stable; default is Basic.
    /// </summary>
    public enum ConnectivityMode
    {
        Basic = 0,
        Advanced = 1,
        // Server and database named one by one, or a whole connection string.
        Simple = Basic,
        Native = Basic,
        ExplicitLogin = Basic,
        Custom = Advanced,
        ConnectionString = Advanced
    }
}
