/*
 * After the action has run, replaces the value of any response that carries object content with
 * the controller's post-processed page result.
 */
using System.Net.Http;
using System.Web.Http.Filters;
using Microsoft.AspNet.OData;

namespace RallaRen.Search.WebApp.Controllers.Common
{
    public class ModelExtenderActionFilterAttribute : ActionFilterAttribute
    {
        public override void OnActionExecuted(HttpActionExecutedContext actionExecutedContext)
        {
            // This cast throws unless the controller implements IQueryableController, and it runs
            // before the response is checked.
            var controller = (IQueryableController)actionExecutedContext.ActionContext.ControllerContext.Controller;
            if (actionExecutedContext.Response != null && actionExecutedContext.Response.Content is ObjectContent)
            {
                var oc = (ObjectContent)actionExecutedContext.Response.Content;

                var originalResult = (PageResult)oc.Value;
                oc.Value = controller.PostProcessPageResult(originalResult);
            }
        }
    }
}
