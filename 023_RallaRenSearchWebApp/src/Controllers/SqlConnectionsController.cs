using System;
using System.Data.Common;
using System.Linq;
using System.Web.Http;
using AutoMapper;
using RallaRen.Search.Security;
using RallaRen.Search.WebApp.Controllers.Common;
using RallaRen.Search.WebApp.Models;
using RallaRen.Search.WebApp.Util;
using Newtonsoft.Json;
using DorbeRex.Search.Common;
using DorbeRex.Search.Common.Providers;
using DorbeRex.Search.DataAccess;
using DorbeRex.Search.DataAccess.EncryptorUtil;

namespace RallaRen.Search.WebApp.Controllers
{
    [RoutePrefix("api/sql-connections")]
    public class SqlConnectionsController : ControllerBase2<SqlConnectionItem>
    {
        // Mapper
        readonly IMapper _mapper;

        readonly IDalServiceFactory _dalServiceFactory;

        //The password obfuscator that is used throughout the entire controller
        readonly PasswordObfuscator<SqlConnectionItem> _passwordObfuscator;

        //The password encryptor that is to be used throughout the controller
        readonly PasswordEncryptor<SqlConnectionItem> _passwordEncryptor;

        // Connection Clone Helper used for all operations on the controller
        readonly ConnectionCloneHelper<SqlConnectionItem> _cloneHelper;
        readonly IAuditLogService _auditLogService;

        /// <summary>
        /// The base controller gets a factory delegate rather than a service instance, so a fresh
        /// SQL connection service is resolved on every call.
        /// </summary>
        public SqlConnectionsController(IDalServiceFactory dalServiceFactory, IAuditLogService auditLogService):
            base(() => dalServiceFactory.GetSqlConnectionService(), auditLogService, dalServiceFactory)
        {
            // Id is ignored by the map, so the model keeps its own default Id; CreateModel filters
            // master connections by this model Id, not by the item's.
            this._mapper = new MapperConfiguration(cfg => 
                cfg.CreateMap<SqlConnectionItem, SqlConnectionModel>()
                .ForMember(x => x.Id, opt => opt.Ignore()))
            .CreateMapper();
            this._dalServiceFactory = dalServiceFactory;
            this._auditLogService = auditLogService;

            //Setup PasswordObfuscator
            this._passwordObfuscator = new PasswordObfuscator<SqlConnectionItem>(
                //the parameter containing the password
                x => new object[]
                {
                    x.DBLogin
                },
                //the method that loads the entry with the given id from the data base.
                x => this._dalServiceFactory.GetSqlConnectionService().Get(x.Id)
            );

            //Setup PasswordEncryptor
            this._passwordEncryptor = new PasswordEncryptor<SqlConnectionItem>(
               //the parameter containing the password
               x => new LoginInformation[]
               {
                   x.DBLogin
               },
               //the method that loads the entry with the given id from the data base.
               x => this._dalServiceFactory.GetSqlConnectionService().Get(x.Id)
            );

            // Initialize the cloning helper
            _cloneHelper = new ConnectionCloneHelper<SqlConnectionItem>(_dalServiceFactory, 
                x => new LoginInformation[]
                {
                    x.DBLogin
                }
            );
            this._auditLogService = auditLogService;
        }

        /// <summary>
        /// Builds the outgoing model: copies the item, masks its DBLogin password and fills the
        /// lookup lists a client needs.
        /// </summary>
        protected override SqlConnectionItem CreateModel(SqlConnectionItem item)
        {
            var model = this._mapper.Map<SqlConnectionModel>(item);
            var connRepo = this._dalServiceFactory.GetSqlConnectionService();
            // Only connections that have no master themselves (MasterSecurityConnectionId of 0)
            // are offered as masters, sorted by title ignoring case, so master chains stay one
            // level deep.
            var masterSecurityConnections = connRepo.GetAll().Where(x => x.Id != model.Id && x.MasterSecurityConnectionId == 0).OrderBy(x => x.Title, StringComparer.OrdinalIgnoreCase).ToList();
            _passwordObfuscator.Obfuscate(model);

            model.AvailableItemExtensionFields = new[] { @"SPW_FILEEXTENSION" };
            model.AvailableMasterSecurityConnections = masterSecurityConnections.Select(x => new BasicInfoConnectionItem()
            {
                Id = x.Id,
                Title = x.Title,
                Type = x.Type
            }).ToList();
            return model;
        }

        [HttpGet, Route("{id}")]
        public override SqlConnectionItem Get([FromUri] int id)
        {
            return base.Get(id);
        }

        [HttpGet, Route("")]
        public SqlConnectionModel GetTemplate()
        {
            var model = new SqlConnectionModel();
            // Each call creates a new target directory only to read its default script; the same
            // holds for the group script on the next line.
            model.UserMappingScript = TargetDirectoryFactory.Create(this._dalServiceFactory, null).DefaultUserMappingScript;
            model.GroupMappingScript = TargetDirectoryFactory.Create(this._dalServiceFactory, null).DefaultGroupMappingScript;
            model.AvailableItemExtensionFields = new[] { @"SPW_FILEEXTENSION" };

            // A new connection has no Id yet, so every connection without a master is offered,
            // with no self-exclusion as in CreateModel.
            var masterSecurityConnections = this._dalServiceFactory.GetSqlConnectionService().GetAll().Where(x => x.MasterSecurityConnectionId == 0).OrderBy(x => x.Title, StringComparer.OrdinalIgnoreCase);
            model.AvailableMasterSecurityConnections = masterSecurityConnections.Select(x => new BasicInfoConnectionItem()
            {
                Id = x.Id,
                Title = x.Title,
                Type = x.Type
            }).ToList();

            return model;
        }

        /// <summary>
        /// Returns an unsaved copy for the client to edit; saving it is a separate request.
        /// </summary>
        [HttpGet, Route("{id}/clone")]
        public SqlConnectionModel CloneContent(int id)
        {
            var model = (SqlConnectionModel)Get(id);
            // A JSON round trip gives a deep copy, so clearing fields below does not touch the
            // model Get returned.
            string serializedObject = JsonConvert.SerializeObject(model);
            var newModel = JsonConvert.DeserializeObject<SqlConnectionModel>(serializedObject);
            newModel.Title = string.Empty;
            // A null id and an empty title make the copy count as new, and ClonedConnectionId
            // records which connection it came from.
            newModel.NullableId = default(int?);
            newModel.IsCloned = true;
            newModel.ClonedConnectionId = id;
            return newModel;
        }

        [HttpPut, Route("{id}")]
        public SqlConnectionItem Update(
            [FromUri] int id,
            [FromBody] SqlConnectionModel model)
        {
            // The stored state is read before any change so that the audit entry can compare old
            // and new values.
            var current = (SqlConnectionModel)Get(id);
            // ## Deobfuscate Passwords
            // Some parts of the model might be obfuscated. The deobfuscated parts are the new credentials
            _passwordObfuscator.Deobfuscate(model);

            // ## Validate objects.
            // Validate the sql connection (check if one can connect)
            ValidateSqlConnection(model);

            // ## Encrypting Passwords
            // Pass the sql connection name and the current entry fetched from the database to the encryptor, it will encrypt the password if needed (password changed)
            _passwordEncryptor.Encrypt(model);

            // ## Update the objects
            // Delegate to the base data access we implemented in the base controller class
            var updatedItem = CreateModel(base.Update(id, model));
            // The audit entry is written only after base.Update has returned, so a failed save is
            // not logged as an update.
            LogAction(this._auditLogService, current, updatedItem, model, @"Request logged because of a triggered update on a SQL connection.", true);
            return updatedItem;
        }

        [HttpDelete, Route("{id}")]
        public override void Delete([FromUri] int id)
        {
            base.Delete(id);
            LogAction(this._auditLogService, null, null, id, @"Request logged because of a triggered delete on a SQL connection.", false);
        }

        /// <summary>
        /// Throws, and so stops the update before encryption and saving, when the connection cannot
        /// be opened.
        /// </summary>
        private void ValidateSqlConnection(SqlConnectionModel model)
        {
            // Load the appropriate database provider factory
            var dbProviderFactory = new DbProviderFactoriesWrapper(model.DataProvider);
            // Build up the connection strings and validate it by trying to connect
            ConnectionInformation info = BuildConnectionInformationFromModel(model);
            // Pass the result to the database connection wrapper to get the appropriate connection object and connect to it
            using (DbConnection connection = dbProviderFactory.CreateConnection())
            {
                connection.ConnectionString =
                    dbProviderFactory.CreateConnectionStringBuilder(info).ConnectionString;
                // Opening is the whole test; the using block closes the connection straight after.
                connection.Open();
            }
        }

        private ConnectionInformation BuildConnectionInformationFromModel(SqlConnectionModel model)
        {
            var info = new ConnectionInformation
            {
                DBLogin = model.DBLogin,
                ServerName = model.SqlServerName,
                DatabaseName = model.SqlDatabaseName,
                ConnectionString = model.ConnectionString,
                ConnectivityMode = model.ConnectionMode,
                DataProvider = model.DataProvider
            };
            return info;
        }
    }
}
