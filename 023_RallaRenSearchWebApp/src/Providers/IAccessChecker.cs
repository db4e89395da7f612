/*
 * Contract for preparing request context and reporting the current user's identity.
 */
using System.Net.Http;

namespace RallaRen.Search.WebApp.Providers
{
    public interface IAccessChecker
    {
        void EnsureContext(HttpRequestMessage request);
        string GetUserIdentity();
    }
}
