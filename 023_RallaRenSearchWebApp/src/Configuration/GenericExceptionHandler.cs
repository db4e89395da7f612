using System.Net;
using System.Net.Http;
using System.Web.Http.ExceptionHandling;
using System.Web.Http.Results;
using DorbeRex.Search.Logging;

namespace RallaRen.Search.WebApp
{
    /// <summary>
    /// Logs an exception no action caught and answers with its message: 400 for OData query options
    /// the entity does not have, 500 for the rest, e.g. a configuration database that does not
    /// answer.
    /// </summary>
    public class GenericExceptionHandler : ExceptionHandler
    {
        private static readonly ILogger _logger = LogManager.GetLogger(typeof(GenericExceptionHandler));

        public override void Handle(ExceptionHandlerContext context)
        {
            _logger.Error("Unhandled exception in " + context.Request.RequestUri, context.Exception);
            context.Result = new ResponseMessageResult(context.Request.CreateResponse(
                context.Exception is Microsoft.OData.ODataException ? HttpStatusCode.BadRequest : HttpStatusCode.InternalServerError,
                new { Message = context.Exception.Message, ExceptionType = context.Exception.GetType().FullName }));
        }
    }
}
