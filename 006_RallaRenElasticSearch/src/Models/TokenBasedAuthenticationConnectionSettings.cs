/*
 * Connection settings with a caller-supplied delegate that returns a token string; the constructor
 * stores it in the public GetTokenRequest field.
 */
using System;

namespace RallaRen.Elasticsearch.Models
{
    public class TokenBasedAuthenticationConnectionSettings : ElasticConnectionSettings
    {
        public Func<string> GetTokenRequest;

        public TokenBasedAuthenticationConnectionSettings(Func<string> getTokenRequest) 
        {
            this.GetTokenRequest = getTokenRequest;
        }
    }
}
