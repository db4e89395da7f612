/*
 * Serves log items read-only, as a paged OData list and as a single item by id. Both go unchanged
 * to the shared queryable base class, which gets the log service through the factory delegate.
 */
using System.Web.Http;
using Microsoft.AspNet.OData;
using Microsoft.AspNet.OData.Query;
using RallaRen.Search.WebApp.Controllers.Common;
using DorbeRex.Search.DataAccess;

namespace RallaRen.Search.WebApp.Controllers
{
    [Route("api/logs")]
    public class LogsController : QueryableControllerBase2<LogItem>
    {
        public LogsController(IDalServiceFactory dalServiceFactory, IAuditLogService auditLogService) :
                  base(() => dalServiceFactory.GetLogService(), auditLogService, dalServiceFactory)
        {
        }

        protected override LogItem CreateModel(LogItem item)
        {
            return item;
        }

        /// <summary>
        /// These overrides only call the base methods; they exist here to carry explicit routes.
        /// </summary>
        [Route("api/logs")]
        public override PageResult<LogItem> GetPage(ODataQueryOptions<LogItem> options)
        {
            return base.GetPage(options);
        }

        [Route("api/logs/{id}")]
        public override LogItem Get(int id)
        {
            return base.Get(id);
        }
    }
}
