using System;
using System.Linq;
using System.Net;
using System.Web.Http;
using Microsoft.AspNet.OData;
using Microsoft.AspNet.OData.Extensions;
using Microsoft.AspNet.OData.Query;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using DorbeRex.Search.DataAccess;
using RallaRen.Search.WebApp.Providers;

namespace RallaRen.Search.WebApp.Controllers.Common
{
    /// <summary>
    /// Writes an audit entry for a request: the HTTP method is the action, the route the API route
    /// and the caller the user.
    /// </summary>
    public abstract class AuditableApiController : ApiController
    {
        protected readonly IDalServiceFactory DalServiceFactory;

        protected AuditableApiController(IDalServiceFactory dalServiceFactory)
        {
            DalServiceFactory = dalServiceFactory;
        }

        /// <summary>
        /// returnResultObject false leaves the new object out of the entry.
        /// </summary>
        protected void LogAction(IAuditLogService auditLogService, object oldObject, object newObject, object requestPayload, string description, bool calculateDifferences = false, bool returnResultObject = true)
        {
            auditLogService.LogAction(Request?.Method.Method, oldObject, returnResultObject ? newObject : null, requestPayload,
                new WindowsAuthProvider().GetUserIdentity(), Request?.RequestUri?.AbsolutePath ?? "", description, calculateDifferences);
        }
    }

    /// <summary>
    /// Reads and writes items of one data service; CreateModel shapes a stored item for the client
    /// and CreateItem turns a client model back into an item.
    /// </summary>
    public abstract class ControllerBase2<TItem, TModel> : AuditableApiController where TItem : ItemBase
    {
        private readonly Func<IDalService<TItem>> _dalServiceFunction;
        protected readonly IAuditLogService AuditLogService;

        protected ControllerBase2(Func<IDalService<TItem>> dalServiceFunction, IAuditLogService auditLogService = null, IDalServiceFactory dalServiceFactory = null)
            : base(dalServiceFactory)
        {
            _dalServiceFunction = dalServiceFunction;
            AuditLogService = auditLogService;
        }

        protected IDalService<TItem> DalService => _dalServiceFunction();

        protected virtual TModel CreateModel(TItem item)
        {
            return (TModel)(object)item;
        }

        protected virtual TItem CreateItem(TModel model)
        {
            return (TItem)(object)model;
        }

        public virtual TModel Get(int id)
        {
            var item = DalService.Get(id);
            if (item == null)
                throw new HttpResponseException(HttpStatusCode.NotFound);
            return CreateModel(item);
        }

        public virtual TModel Create(TModel model)
        {
            var item = CreateItem(model);
            DalService.Save(item);
            return model;
        }

        public virtual TModel Update(int id, TModel model)
        {
            var item = CreateItem(model);
            item.Id = id;
            DalService.Save(item);
            return model;
        }

        public virtual TModel Patch(int id, JObject patch)
        {
            var item = DalService.Get(id);
            if (item == null)
                throw new HttpResponseException(HttpStatusCode.NotFound);
            JsonConvert.PopulateObject(patch.ToString(), item);
            item.Id = id;
            DalService.Save(item);
            return CreateModel(item);
        }

        public virtual void Delete(int id)
        {
            DalService.Delete(id);
        }
    }

    public abstract class ControllerBase2<TItem> : ControllerBase2<TItem, TItem> where TItem : ItemBase
    {
        protected ControllerBase2(Func<IDalService<TItem>> dalServiceFunction, IAuditLogService auditLogService = null, IDalServiceFactory dalServiceFactory = null)
            : base(dalServiceFunction, auditLogService, dalServiceFactory)
        {
        }
    }

    /// <summary>
    /// Adds an OData page over the data service's query: $filter, $orderby, $skip, $top and $count
    /// are applied to the query, and each row is shaped by CreateModel.
    /// </summary>
    public abstract class QueryableControllerBase2<TItem> : ControllerBase2<TItem> where TItem : ItemBase
    {
        protected QueryableControllerBase2(Func<IDalService<TItem>> dalServiceFunction, IAuditLogService auditLogService = null, IDalServiceFactory dalServiceFactory = null)
            : base(dalServiceFunction, auditLogService, dalServiceFactory)
        {
        }

        public virtual PageResult<TItem> GetPage(ODataQueryOptions<TItem> options)
        {
            using (var result = ((IQueryableDalService<TItem>)DalService).GetQueryable())
            {
                var items = options.ApplyTo(result.Data).Cast<TItem>().ToList().Select(CreateModel).ToList();
                return new PageResult<TItem>(items, Request.ODataProperties().NextLink, Request.ODataProperties().TotalCount);
            }
        }
    }
}
