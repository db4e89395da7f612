namespace DorbeRex.Search.DataAccess
{
    /// <summary>
    /// Keep numbers stable; None is 2, not 0, so default(AuthenticationMode) is ServiceAccount.
    /// </summary>
    public enum AuthenticationMode
    {
        ServiceAccount = 0,
        Impersonate = 1,
        None = 2,
        // The names the crawl sources, the enrichment pipeline and the admin site use: the
        // process's own account, or a user name and password given with the connection.
        NoAuthentication = None,
        Integrated = ServiceAccount,
        AlternateCredentials = 3,
        TextLogin = AlternateCredentials,
        SqlServer = AlternateCredentials,
        Basic = AlternateCredentials
    }
}
