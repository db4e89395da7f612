using AutoMapper;
using RallaRen.Search.WebApp.Controllers.Common;
using RallaRen.Search.WebApp.Models;
using DorbeRex.Search.DataAccess;
using DorbeRex.Toolkit.Common;
using System.Linq;
using System.Web.Http;

namespace RallaRen.Search.WebApp.Controllers
{
    /// <summary>
    /// The SQL dataset content API controller.
    /// </summary>
    [RoutePrefix("api/sql-datasets")]
    public class SqlDatasetContentController : ControllerBase2<SqlDatasetContentItem>
    {
        private readonly IDalServiceFactory _dalServiceFactory;
        private IAuditLogService _auditLogService;
        private readonly IMapper _mapper;

        /// <summary>
        ///  Initializes a new instance of the <see cref="SqlDatasetContentController" /> class.
        /// </summary>
        /// <param name="dalServiceFactory">The content source factory.</param>
        /// <param name="auditLogService">The audit log service.</param>
        public SqlDatasetContentController(IDalServiceFactory dalServiceFactory, IAuditLogService auditLogService) : base(() => dalServiceFactory.GetSqlDsContentService(), auditLogService, dalServiceFactory)
        {
            // Id is ignored when mapping, so the mapped model keeps its own default id rather than
            // the item's id.
            var mapperConfig = new MapperConfiguration(cfg =>
            {
                cfg.CreateMap<SqlDatasetContentItem, SqlDatasetContentModel>()
                   .ForMember(x => x.Id, opt => opt.Ignore());
            });
            _mapper = mapperConfig.CreateMapper();

            _dalServiceFactory = dalServiceFactory;
            _auditLogService = auditLogService;
        }

        /// <summary>
        /// The returned object is the mapped SqlDatasetContentModel, which carries the list of
        /// connections and the parsed parameters.
        /// </summary>
        protected override SqlDatasetContentItem CreateModel(SqlDatasetContentItem item)
        {
            var model = _mapper.Map<SqlDatasetContentModel>(item);
            PostProcessModel(model);
            return model;
        }

        /// <summary>
        /// Gets a new instance of <see cref="SqlDatasetContentModel" />.
        /// </summary>
        /// <returns>
        /// The new instance of <see cref="SqlDatasetContentModel" />.
        /// </returns>
        [HttpGet]
        [Route("")]
        public SqlDatasetContentModel GetTemplate()
        {
            // Template for a new dataset with default prefix and active flag, filled with the same
            // lookups as a loaded item.
            var model = new SqlDatasetContentModel
            {
                PropertyPrefix = "ESC_",
                DefaultIsActive = true
            };

            PostProcessModel(model);
            return model;
        }

        /// <summary>
        /// Gets a specific content source.
        /// </summary>
        /// <param name="id">The content id.</param>
        /// <returns>The content source model.</returns>
        [HttpGet]
        [Route("{id}")]
        public override SqlDatasetContentItem Get(int id)
        {
            return base.Get(id);
        }

        /// <summary>
        /// Creates a new content source.
        /// </summary>
        /// <param name="model">The content source model.</param>
        /// <returns>The content source model.</returns>
        [HttpPost]
        [Route("")]
        public override SqlDatasetContentItem Create([FromBody] SqlDatasetContentItem model)
        {
            // Parameters are always rebuilt from the filter clause on the server, so any
            // parameters the client sends are replaced.
            model.Parameters = CommonFunctions.BreakoutParams(model.FilterClause);

            LogAction(_auditLogService, null, null, model, "Request logged because of a triggered create on a SQL dataset content.",
                returnResultObject: false);

            return base.Create(model);
        }

        /// <summary>
        /// Updates the content source using the specified identifier.
        /// </summary>
        /// <param name="id">The content identifier.</param>
        /// <param name="model">The content source model.</param>
        /// <returns>The content source model.</returns>
        [HttpPut]
        [Route("{id}")]
        public override SqlDatasetContentItem Update(int id, [FromBody] SqlDatasetContentItem model)
        {
            var currentSqlDatasetContent = _dalServiceFactory.GetSqlDsContentService().Get(id);
            model.Parameters = CommonFunctions.BreakoutParams(model.FilterClause);

            var newSqlDatasetContent = base.Update(id, model);

            LogAction(_auditLogService, currentSqlDatasetContent, newSqlDatasetContent, model, "Request logged because of a triggered update on a SQL dataset content.", true);

            return newSqlDatasetContent;
        }

        /// <summary>
        /// Deletes a content source using the specified content identifier.
        /// </summary>
        /// <param name="id">The content identifier.</param>
        [HttpDelete]
        [Route("{id}")]
        public override void Delete(int id)
        {
            // Read before deleting so the audit entry can record what was removed.
            var currentDestination = _dalServiceFactory.GetSqlDsContentService().Get(id);

            base.Delete(id);

            LogAction(_auditLogService, currentDestination, null, id, "Request logged because of a triggered delete on a SQL dataset content.",
                returnResultObject: false);
        }

        private void PostProcessModel(SqlDatasetContentModel model)
        {

            model.AvailableConnections = _dalServiceFactory.GetSqlDsConnectionService()
                .GetAll()
                .OrderBy(x => x.Title, System.StringComparer.OrdinalIgnoreCase)
                .ToArray();

            // An empty string is used when the filter clause is null, so parsing never receives
            // null.
            model.Parameters = CommonFunctions.BreakoutParams(model.FilterClause ?? "");
        }
    }
}
