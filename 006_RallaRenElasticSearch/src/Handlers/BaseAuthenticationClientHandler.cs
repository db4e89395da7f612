/*
 * Supplies HTTP Basic credentials for the HttpClient path: GetAuthenticationHeader Base64-encodes
 * the ASCII bytes of "user:password" under the "Basic" scheme. Because HasAuthenticationSet is
 * false, HttpClientBasedClient puts that header on the client's default headers before each
 * request.
 */
using System;
using System.Net.Http.Headers;
using System.Text;

namespace RallaRen.ElasticSearch.Handlers
{
    public class BaseAuthenticationClientHandler : ElasticClientHandlerBase
    {
        private string _user;
        private string _password;

        public BaseAuthenticationClientHandler(string user, string password)
        {
            _user = user;
            _password = password;
        }

        public override AuthenticationHeaderValue GetAuthenticationHeader()
        {
            return new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.ASCII.GetBytes($"{_user}:{_password}")));
        }

        public override bool HasAuthenticationSet => false;

        public override int CredentialsHash => (_user + "_" + _password).GetHashCode();
    }
}
