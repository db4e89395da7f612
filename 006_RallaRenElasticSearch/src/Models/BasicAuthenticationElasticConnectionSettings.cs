/*
 * Connection settings holding a user name and password, which HttpClientBasedClient hands to
 * BaseAuthenticationClientHandler for Basic authentication.
 */
namespace RallaRen.Elasticsearch.Models
{
    public class BasicAuthenticationElasticConnectionSettings : ElasticConnectionSettings
    {
        public string User { get; set; }
        public string Password { get; set; }

        public BasicAuthenticationElasticConnectionSettings(string user, string password)
        {
            User = user;
            Password = password;
        }
    }
}
