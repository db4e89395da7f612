/*
 * Sends one HTTP request to a relative URL; content defaults to null.
 */
using System.Net.Http;

namespace RallaRen.Search.Security.OktaDirectory
{
    public interface IOktaHttpClient
    {
        OktaResponse Send(HttpMethod method, string relativeUrl, HttpContent content = default);
    }
}
