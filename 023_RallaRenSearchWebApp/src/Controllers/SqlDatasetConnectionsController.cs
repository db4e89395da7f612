using AutoMapper;
using RallaRen.Search.WebApp.Controllers.Common;
using RallaRen.Search.WebApp.Models;
using RallaRen.Search.WebApp.Util;
using DorbeRex.Search.DataAccess;
using DorbeRex.Search.DataAccess.EncryptorUtil;
using System.Web.Http;

namespace RallaRen.Search.WebApp.Controllers
{
    /// <summary>
    /// The SqlDatasetConnections API controller.
    /// </summary>
    [RoutePrefix("api/sql-dataset-connections")]
    public class SqlDatasetConnectionsController : ControllerBase2<SqlDatasetConnectionItem>
    {
        private readonly IDalServiceFactory _dalServiceFactory;
        private readonly PasswordObfuscator<SqlDatasetConnectionItem> _passwordObfuscator;
        private readonly PasswordEncryptor<SqlDatasetConnectionItem> _passwordEncryptor;
        private readonly IAuditLogService _auditLogService;

        /// <summary>
        ///  Initializes a new instance of the <see cref="SqlDatasetConnectionsController" /> class.
        /// </summary>
        /// <param name="dalServiceFactory">The source system factory.</param>
        /// <param name="auditLogService">The audit log service.</param>
        public SqlDatasetConnectionsController(IDalServiceFactory dalServiceFactory, IAuditLogService auditLogService) : base(() => dalServiceFactory.GetSqlDsConnectionService(), auditLogService, dalServiceFactory)
        {
            _dalServiceFactory = dalServiceFactory;
            _auditLogService = auditLogService;

            // Both helpers get two lambdas: one selects the login data to act on (DBLogin), the
            // other loads the stored connection by the item's Id; the lambdas read
            // _dalServiceFactory when they run, not when they are built.
            _passwordObfuscator = new PasswordObfuscator<SqlDatasetConnectionItem>(x => new object[] { x.DBLogin }, x => _dalServiceFactory.GetSqlDsConnectionService().Get(x.Id));
            _passwordEncryptor = new PasswordEncryptor<SqlDatasetConnectionItem>(x => new LoginInformation[] { x.DBLogin }, x => _dalServiceFactory.GetSqlDsConnectionService().Get(x.Id));
        }

        protected override SqlDatasetConnectionItem CreateModel(SqlDatasetConnectionItem item)
        {
            _passwordObfuscator.Obfuscate(item);
            return item;
        }

        /// <summary>
        /// Gets a specific SqlDatasetConnection.
        /// </summary>
        /// <param name="id">The identifier.</param>
        /// <returns>SqlDatasetConnectionItem.</returns>
        [HttpGet]
        [Route("{id}")]
        public override SqlDatasetConnectionItem Get(int id)
        {
            return base.Get(id);
        }

        /// <summary>
        /// Creates a SQL dataset connection.
        /// </summary>
        /// <param name="model">The SQL dataset connection model.</param>
        /// <returns>SqlDatasetConnectionItem.</returns>
        [HttpPost]
        [Route("")]
        public override SqlDatasetConnectionItem Create([FromBody] SqlDatasetConnectionItem model)
        {
            _passwordEncryptor.Encrypt(model);

            // Create passes null for both before and after items, so the audit entry holds only
            // the request model, and it is written before base.Create runs.
            LogAction(_auditLogService, null, null, model, "Request logged because of a triggered create on a SQL dataset connection.",
                returnResultObject: false);

            return base.Create(model);
        }

        /// <summary>
        /// Update a SQL dataset connection.
        /// </summary>
        /// <param name="id">Dataset connection id.</param>
        /// <param name="model">The SQL dataset connection model.</param>
        /// <returns>SqlDatasetConnectionItem.</returns>
        [HttpPut]
        [Route("{id}")]
        public override SqlDatasetConnectionItem Update(int id, [FromBody] SqlDatasetConnectionItem model)
        {
            // Loaded before any change so the audit entry below can record the stored state ahead
            // of the update.
            var currentSqlDatasetConnection = _dalServiceFactory.GetSqlDsConnectionService().Get(id);
            _passwordObfuscator.Deobfuscate(model);
            _passwordEncryptor.Encrypt(model);

            var newSqlDatasetConnection = base.Update(id, model);

            // Logged only after base.Update returns, so a failed update writes no audit entry;
            // this passes true where create and delete pass returnResultObject: false.
            LogAction(_auditLogService, currentSqlDatasetConnection, newSqlDatasetConnection, model,
                "Request logged because of a triggered update on a SQL dataset connection.", true);

            return newSqlDatasetConnection;
        }

        /// <summary>
        /// Deletes a specific SQL dataset connection.
        /// </summary>
        /// <param name="id">The identifier.</param>
        [HttpDelete]
        [Route("{id}")]
        public override void Delete([FromUri] int id)
        {
            // The entry is written only after base.Delete returns, and it carries just the id
            // because no before item is loaded.
            base.Delete(id);

            LogAction(_auditLogService, null, null, id, "Request logged because of a triggered delete on a SQL dataset connection.",
                returnResultObject: false);
        }
    }
}
