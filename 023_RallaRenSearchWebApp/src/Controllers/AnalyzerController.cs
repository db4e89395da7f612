/*
 * Exposes a GET endpoint at api/analyzers/azure that returns the analyzer names supplied by
 * AzureAnalyzerHelper.
 */
using RallaRen.Search.Common;
using DorbeRex.Search.DataAccess.Helpers;
using System.Collections.Generic;
using System.Web;
using System.Web.Http;

namespace RallaRen.Search.WebApp.Controllers
{
    [RoutePrefix("api/analyzers")]
    public class AnalyzerController : ApiController
    {
        [HttpGet]
        [Route("azure")]
        public IEnumerable<string> GetAzureAnalyzers()
        {
            // The helper's list is returned as is, with no filtering or caching.
            return AzureAnalyzerHelper.GetAllAzureAnalyzerValues();
        }
    }
}
