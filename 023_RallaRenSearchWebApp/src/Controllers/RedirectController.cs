/*
 * Maps a GET on redirect/{resourceKey} to a redirect response whose target URL comes from the
 * system configuration lookup for that key.
 */
using System.Web.Http;
using RallaRen.Search.WebApp.Configuration;

namespace RallaRen.Search.WebApp.Controllers
{
    [RoutePrefix("redirect")]
    public class RedirectController : ApiController
    {
        private readonly ISystemConfiguration _systemConfiguration;


        public RedirectController(ISystemConfiguration systemConfiguration)
        {
            _systemConfiguration = systemConfiguration;
        }

        [HttpGet]
        [Route("{resourceKey}")]
        public IHttpActionResult Get(string resourceKey)
        {
            var url = _systemConfiguration.GetRedirectUrl(resourceKey);
            // ApiController.Redirect answers with an HTTP 302 pointing at that URL.
            return Redirect(url);
        }
    }
}
