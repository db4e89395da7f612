/*
 * Produces an HTTP Basic Authorization value: "user:password" is encoded as ASCII and then Base64,
 * e.g. user "u" and password "p" give "Basic dTpw".
 */
using RallaRen.Elasticsearch.Interfaces;
using System;
using System.Text;

namespace RallaRen.Elasticsearch.WebRequestHandlers
{
    public class BaseAuthWebRequestHandler : IElasticWebRequestAuthManager
    {
        private string _user;
        private string _password;

        public BaseAuthWebRequestHandler(string user, string password)
        {
            _user = user;
            _password = password;
        }

        public string GetAuthenticationHeader()
        {
            return "Basic " + Convert.ToBase64String(Encoding.ASCII.GetBytes($"{_user}:{_password}"));
        }
    }
}
