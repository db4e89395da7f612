using System;
using System.Linq;
using System.Web.Http;
using AutoMapper;
using RallaRen.Search.WebApp.Controllers.Common;
using RallaRen.Search.WebApp.Models;
using RallaRen.Search.WebApp.Util;
using Newtonsoft.Json;
using DorbeRex.Search.DataAccess;
using DorbeRex.Toolkit.Common;
using DorbeRex.Search.DataAccess.EncryptorUtil;

namespace RallaRen.Search.WebApp.Controllers
{
    [RoutePrefix("api/sqlcontents")]
    public class SqlContentsController : ContentsControllerBase<SqlContentItem>
    {
        /// <summary>
        /// The Id member is ignored, so a mapped model never takes its Id from the stored item.
        /// </summary>
        readonly IMapper _mapper;
        readonly ContentCloneHelper<SqlContentItem> _cloneHelper;
        /// <summary>
        /// Used by Update and Delete to write audit entries.
        /// </summary>
        private IAuditLogService _auditLogService;

        public SqlContentsController(IDalServiceFactory dalServiceFactory, IAuditLogService auditLogService) :
            base(() => dalServiceFactory.GetSqlContentService(), auditLogService, dalServiceFactory)
        {
            this._mapper = new MapperConfiguration(cfg => cfg.CreateMap<SqlContentItem, SqlContentModel>()
                .ForMember(x => x.Id, opt => opt.Ignore()))
            .CreateMapper();
            this._dalServiceFactory = dalServiceFactory;
            this._auditLogService = auditLogService;
            this._webAppUtils = new WebAppUtils(dalServiceFactory);

            //Setup PasswordObfuscator
            this._passwordObfuscator = new PasswordObfuscator<SqlContentItem>(
                //the parameter containing the password
                x => new object[]
                {
                    x.PipelineServiceAuthInfo
                },
                //the method that loads the entry with the given id from the data base.
                x => this._dalServiceFactory.GetSqlContentService().Get(x.Id)
            );

            //Setup PasswordEncryptor
            this._passwordEncryptor = new PasswordEncryptor<SqlContentItem>(
               //the parameter containing the password
               x => new object[]
               {
                   x.PipelineServiceAuthInfo
               },
               //the method that loads the entry with the given id from the data base.
               x => this._dalServiceFactory.GetSqlContentService().Get(x.Id)
            );

            // Initialize the cloning helper
            _cloneHelper = new ContentCloneHelper<SqlContentItem>(_dalServiceFactory,
                x => new object[]
                {
                    x.PipelineServiceAuthInfo
                }
            );
            this._auditLogService = auditLogService;
        }

        protected override SqlContentItem CreateModel(SqlContentItem item)
        {
            SqlContentModel model = this._mapper.Map<SqlContentModel>(item);
            // Masks PipelineServiceAuthInfo so the stored credential does not leave the server as
            // it is.
            _passwordObfuscator.Obfuscate(model);
            // Adds defaults for new models and refreshes every selection list.
            PostProcessModel(model);
            return model;
        }
        [HttpGet, Route("{id}")]
        public override SqlContentItem Get(int id)
        {
            SqlContentModel model = (SqlContentModel)base.Get(id);
            // Runs the post-processing again on the base result, so the picklists are filled
            // whichever path built the model.
            PostProcessModel(model);
            return model;
        }

        [HttpGet, Route("")]
        public SqlContentModel GetTemplate([FromUri] int? connectionId = null)
        {
            var model = new SqlContentModel();
            // A missing connectionId becomes -1, so a request to the bare route yields a template
            // with ConnectionId -1.
            model.ConnectionId = connectionId == null ? -1 : connectionId.Value;
            PostProcessModel(model);

            return model;
        }

        [HttpGet, Route("{id}/clone")]
        public SqlContentModel CloneContent(int id)
        {
            var model = (SqlContentModel)Get(id);
            // The JSON round trip gives a separate copy, so clearing fields below leaves the
            // loaded model untouched.
            string serializedObject = JsonConvert.SerializeObject(model);
            SqlContentModel newModel = JsonConvert.DeserializeObject<SqlContentModel>(serializedObject);
            newModel.Title = string.Empty;
            newModel.TargetIndex = string.Empty;
            // With no id and an empty title and target index, saving the copy creates a new
            // content source, while ClonedContentId keeps a link to its source.
            newModel.NullableId = default(int?);
            newModel.IsCloned = true;
            newModel.ClonedContentId = id;
            return newModel;
        }


        [HttpPut, Route("{id}")]
        public SqlContentModel Update(int id,
            SqlContentModel model)
        {
            // Casing is normalised first, so the base update stores the adjusted query text.
            FixAllQueriesCasing(model);
            
            // The stored item is looked up by model.Id rather than the route id, and it serves
            // both the base update and the audit log's before state.
            ContentItem currentItem = _dalServiceFactory.GetSqlContentService().Get(model.Id);

            SqlContentModel updatedItem = this.Update(id, model, currentItem);

            LogAction(this._auditLogService, currentItem, updatedItem, model, @"Request logged because of a triggered update on a SQL content source.", true);

            return updatedItem;
        }

        [HttpDelete, Route("{id}")]
        public override void Delete(int id)
        {
            // The audit entry is written only after the delete returns; if the delete throws,
            // nothing is logged.
            base.Delete(id);
            LogAction(this._auditLogService, null, null, id, @"Request logged because of a triggered delete on a SQL content source.", false);
        }

        /// <summary>
        /// Do a bit of post processing after mapping the model entity (with lists etc.)
        /// </summary>
        void PostProcessModel(SqlContentModel model)
        {
            // Defaults apply only to new models, so edited sources keep their saved values.
            if (model.IsNew)
            {
                //Setup the default values
                model.CrawlStartDate = new DateTime(1990, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                model.MaxPageSize = 20000;
                model.MaxFileSize = 50;
                model.MaxTextSize = 1000000; //value is the default of DorbeRex
                model.PropertyPrefix = "ESC_";
                model.DefaultIsActive = true;
                model.DefaultIsFullTextIndex = true;
            }

            
            // Connections are projected to basic info first and then sorted by title, ignoring
            // case.
            model.AvailableConnections = this._dalServiceFactory.GetConnectionService().GetAll().Select(x => new BasicInfoConnectionItem()
            {
                Id = x.Id,
                Title = x.Title,
                Type = x.Type
            }).OrderBy(x => x.Title, StringComparer.OrdinalIgnoreCase).ToArray();
            // Each Handler must name a type that Type.GetType can resolve; otherwise GetType
            // returns null and reading Name throws.
            model.AvailableDestinations = this._dalServiceFactory.GetDestinationService().GetAll().OrderBy(x => x.Title, StringComparer.OrdinalIgnoreCase).Select(x => new ContentTargetItem()
            {
                Id = x.Id,
                Title = x.Title,
                Type = Type.GetType(x.Handler).Name
            }).ToArray();
            model.AvailableCacheDatabases = this._dalServiceFactory.GetDatabaseConnectionService().GetAll().OrderBy(x => x.Title, StringComparer.OrdinalIgnoreCase).ToList();            
            model.AvailableDatasets = this._dalServiceFactory.GetDsContentService().GetAll().OrderBy(x => x.Title, StringComparer.OrdinalIgnoreCase).ToArray();
            // Uses the current culture's default date format.
            model.CrawlStartDateString = model.CrawlStartDate.ToString();
            // Cache database passwords are masked one by one before the list is sent to the
            // client.
            foreach (DatabaseConnectionItem item in model.AvailableCacheDatabases)
                _dbPasswordObfuscator.Obfuscate(item);
        }

        void FixAllQueriesCasing(SqlContentModel model)
        {
            // All four query fields go through the same casing fix, so each one is stored in the
            // same normalised form.
            model.ItemEnumerationSQL = SqlQueryProcessor.FixParamAndColumnCasing(model.ItemEnumerationSQL);
            model.ItemSQL = SqlQueryProcessor.FixParamAndColumnCasing(model.ItemSQL);
            model.AdditionalChangesQuery = SqlQueryProcessor.FixParamAndColumnCasing(model.AdditionalChangesQuery);
            model.MetadataGenerationQuery = SqlQueryProcessor.FixParamAndColumnCasing(model.MetadataGenerationQuery);
        }
    }
}
