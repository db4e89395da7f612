using System.Linq;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Web.Http.Controllers;
using System.Web.Http.Filters;
using DorbeRex.Search.Logging;

namespace RallaRen.Search.WebApp.Configuration
{
    /// <summary>
    /// Each request starts with a fresh default logging context: the context is per thread, and a
    /// pool thread would otherwise keep the one of an earlier request or job.
    /// </summary>
    public class LoggingContextActionFilterAttribute : ActionFilterAttribute
    {
        public override void OnActionExecuting(HttpActionContext actionContext)
        {
            LoggingContext.SetCurrent(LoggingContext.CreateDefault());
        }
    }

    /// <summary>
    /// Indents the JSON answer when the query string holds "pretty" (e.g. ?pretty=true).
    /// </summary>
    public class PrettyPrintFilterAttribute : ActionFilterAttribute
    {
        public override void OnActionExecuted(HttpActionExecutedContext actionExecutedContext)
        {
            var pretty = actionExecutedContext.Request.GetQueryNameValuePairs()
                .FirstOrDefault(x => x.Key.ToLowerInvariant() == "pretty");
            if (pretty.Key == null || pretty.Value == "false")
                return;
            if (actionExecutedContext.Response?.Content is ObjectContent content && content.Formatter is JsonMediaTypeFormatter json)
            {
                var indented = new JsonMediaTypeFormatter { SerializerSettings = json.SerializerSettings, Indent = true };
                actionExecutedContext.Response.Content = new ObjectContent(content.ObjectType, content.Value, indented);
            }
        }
    }
}
