/*
 * Reports the caller's name from the current HTTP context, falling back to the identity the
 * process runs under.
 */
using System.Net.Http;
using System.Security.Principal;
using System.Web;
using DorbeRex.Search.Logging;

namespace RallaRen.Search.WebApp.Providers
{
    public class WindowsAuthProvider : IAccessChecker
    {
        private static readonly ILogger Logger = LogManager.GetLogger(typeof(WindowsAuthProvider));

        public bool IsTokenValid()
        {
            return true;
        }

        public string GetUserIdentity()
        {
            // Outside a request, or when no user is set, the Windows account of the running
            // process is returned instead.
            if (HttpContext.Current == null || HttpContext.Current.User == null)
            {
                return WindowsIdentity.GetCurrent().Name;
            }

            return HttpContext.Current.User.Identity.Name;
        }

        public void EnsureContext(HttpRequestMessage request)
        {
        }
    }
}
