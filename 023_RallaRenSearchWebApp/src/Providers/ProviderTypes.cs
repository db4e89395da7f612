using System.Runtime.Serialization;

namespace RallaRen.Search.WebApp.Providers
{
    /// <summary>
    /// Gives the connection string of the audit log's database.
    /// </summary>
    public interface IConnectionStringProvider
    {
        string GetAuditLogConnectionString();
    }

    /// <summary>
    /// The answer of the security service's checkToken.
    /// </summary>
    [DataContract]
    public class UserContext
    {
    }
}
