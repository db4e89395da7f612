/*
 * Exposes the content-target API, with its standard handling inherited from ControllerBase2 over
 * the destination service. It also adds one action that turns a content title into an index name.
 * That action loads the destination record, builds a destination object from the record's Handler
 * value, and lets that object derive the name.
 */
using System;
using System.Net.Http;
using System.Web.Http;
using RallaRen.Search.WebApp.Controllers.Common;
using RallaRen.Search.WebApp.Models;
using DorbeRex.Search.DataAccess;
using DorbeRex.Toolkit.Common.Crawl;

namespace RallaRen.Search.WebApp.Controllers
{
    [RoutePrefix("api/content-target")]
    public class ContentTargetsController : ControllerBase2<DestinationItem, ContentTargetItem>
    {
        private readonly IDalServiceFactory _dalServiceFactory;
        private readonly IAuditLogService _auditLogService;

        /// <summary>
        /// The base class receives a lambda, so the destination service is created only when the
        /// base class invokes it, not during construction.
        /// </summary>
        public ContentTargetsController(IDalServiceFactory dalServiceFactory, 
            IAuditLogService auditLogService)
            : base(() => dalServiceFactory.GetDestinationService(), auditLogService, dalServiceFactory)
        {
            _dalServiceFactory = dalServiceFactory;
            _auditLogService = auditLogService;
        }

        [HttpPost]
        [Route("{id}/actions/get-index-name")]
        public string GetIndexName([FromUri]int id, [FromBody] IndexNameActionModel indexNameActionModel)
        {
            var title = indexNameActionModel.ContentTitle;

            var dest = _dalServiceFactory.GetDestinationService();
            var destItem = dest.Get(id);
            // Whitespace around the stored Handler value is removed before it reaches
            // DestinationFactory. Both remaining arguments are passed as null.
            var destination = new DestinationFactory().Create(destItem.Handler.Trim(), null, null);
            var indexName = destination.GetIndexName(title);
            return indexName;
        }
    }
    
}
