using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Http;
using DorbeRex.Search.DataAccess;
using DorbeRex.Search.DataAccess.EncryptorUtil;
using RallaRen.Search.WebApp.Configuration;
using RallaRen.Search.WebApp.Models;
using DorbeRex.Search.Admin;
using DorbeRex.Search.Logging;
using RallaRen.Search.WebApp.Models.Facade;
using RallaRen.Search.WebApp.Util;
using RallaRen.Search.WebApp.Controllers.Common;
using RallaRen.Search.Security.ActiveDirectory;
using RallaRen.Search.Jobs;

namespace RallaRen.Search.WebApp.Controllers
{
    /// <summary>
    /// Every change is written to the audit log through LogAction with the injected audit service,
    /// after the returned model has been masked.
    /// </summary>
    public class DatabaseConnectionsController : AuditableApiController
    {
        private static readonly ILogger _logger = LogManager.GetLogger(typeof(DatabaseConnectionsController));
        private readonly ISystemConfiguration _systemConfiguration;
        private readonly IDatabaseManager _databaseManager;
        private readonly IConfigurationJobFactory _configurationJobFactory;
        private readonly DatabaseConnectionPasswordEncryptor _dbConnectionEncryptor;
        private IDalServiceFactory _dalServiceFactory;
        /// <summary>
        /// This field is static, so every controller instance shares it; both
        /// ConfigureLocalJobService calls in AddOrUpdateDatabaseConnection write their out result
        /// here, and the second overwrites the first.
        /// </summary>
        private static bool _localJobServiceIsConfigured = false;
        private IJobEngine _jobEngine;
        /// <summary>
        /// Built in the constructor from two delegates: one wraps the item in an object array, the
        /// other reloads the stored item by its Id from the database connection service.
        /// </summary>
        protected PasswordObfuscator<DatabaseConnectionItem> _dbPasswordObfuscator;
        private readonly IAuditLogService _auditLogService;

        public DatabaseConnectionsController(ISystemConfiguration systemConfiguration, IDatabaseManager databaseManager, IConfigurationJobFactory configurationJobFactory, IDalServiceFactory dalServiceFactory, IJobEngine jobEngine, IAuditLogService auditLogService) : base(dalServiceFactory)
        {
            _systemConfiguration = systemConfiguration;
            _databaseManager = databaseManager;
            _configurationJobFactory = configurationJobFactory;
            _dalServiceFactory = dalServiceFactory;
            _dbConnectionEncryptor = new DatabaseConnectionPasswordEncryptor();
            _jobEngine = jobEngine;
            // The reload delegate asks the factory for a service each time it runs, so it reads
            // through whatever connection string the factory holds at that moment.
            _dbPasswordObfuscator = new PasswordObfuscator<DorbeRex.Search.DataAccess.DatabaseConnectionItem>(
                x => new object[] { x },
                x => ((IDalService<DatabaseConnectionItem>)_dalServiceFactory.GetDatabaseConnectionService()).Get(x.Id));
            _auditLogService = auditLogService;
        }

        /// <summary>
        /// Returns a collection of all available database connection. Optionally, only connections of the specified <paramref name="type"/> can be returned.
        /// </summary>
        /// <param name="type">Type of connections to return (optional)</param>
        /// <remarks>The method does not return a page result because it does not perform any manipulation the dataset.</remarks>
        [HttpGet]
        public ICollection<DatabaseConnectionItem> GetAll([FromUri] DatabaseConnectionType? type = null)
        {
            var itemlist = new List<DatabaseConnectionItem>();
            // When no configuration database connection string is set, the method returns an empty
            // list without querying anything.
            if (!string.IsNullOrEmpty(_systemConfiguration.ConfigurationDatabaseConnectionString))
            {
                var contentService = _dalServiceFactory.GetContentService();
                IDatabaseConnectionService dbConService = _dalServiceFactory.GetDatabaseConnectionService();
                // A null type returns every connection; otherwise only connections of type.Value
                // are returned.
                var result = type == null ? dbConService.GetAll() : dbConService.GetByType(type.Value);
                foreach (DorbeRex.Search.DataAccess.DatabaseConnectionItem con in result)
                {
                    string contentSources = string.Empty;
                    // The version lookup and the content lookup share one try block, so a failure
                    // in either only logs a warning and the item is still returned.
                    try
                    {
                        con.Version = _databaseManager.GetVersion(con);
                        con.IsLatestVersion = _databaseManager.IsDatabaseLatestVersion(con.Version);

                        var contents = new List<ContentItem>();

                        contents = contentService.GetByCacheDbUsed(con.Id).ToList();

                        // UsedBy is left as it was when no content source uses this connection as
                        // its cache database.
                        if (contents.Any())
                        {
                            foreach (var content in contents)
                            {
                                contentSources = contentSources + content.Title + ", ";
                            }
                            // Titles are joined with ", " and the last two characters are cut off;
                            // for titles A and B the text "A, B, " becomes "A, B".
                            con.UsedBy = contentSources.Substring(0, contentSources.Length - 2);
                        }
                    }
                    catch
                    {
                        _logger.Warn("Failed to fetch content sources for the specified cache database. Please make sure your database is up to date");
                    }
                    // Masked after the try block, so a failure inside it never returns the item
                    // with its password unmasked.
                    _dbPasswordObfuscator.ObfuscatePassword(con);
                    itemlist.Add(con);
                }
            }
            return itemlist;
        }

        /// <summary>
        /// Gets a database connection item by the specified <paramref name="id"/>.
        /// </summary>
        /// <param name="id">Unique identifier of the container.</param>
        [HttpGet]
        public DatabaseConnectionItem Get(int id)
        {
            IDatabaseConnectionService dbConService = _dalServiceFactory.GetDatabaseConnectionService();
            var item = ((IDalService<DatabaseConnectionItem>) dbConService).Get(id);
            // The version fields are computed live from the database, not read from the stored
            // record.
            item.Version = _databaseManager.GetVersion(item);
            item.IsLatestVersion = _databaseManager.IsDatabaseLatestVersion(item.Version);

            _dbPasswordObfuscator.ObfuscatePassword(item);

            return item;
        }

        /// <summary>
        /// Creates a new database connection. If <paramref name="dbOperation"/> is <see cref="DatabaseOperation.Create"/>,
        /// then a new database is created on the disk with tables.
        /// </summary>
        /// <param name="model">The database connection properties to create.</param>
        /// <param name="dbOperation">Specifies database operation to run.</param>
        /// <returns>Updated database connection item.</returns>
        [HttpPost]
        public DatabaseConnectionItemModel Create([FromBody] DatabaseConnectionItemModel model, [FromUri] DatabaseOperation dbOperation)
        {
            // IsNew must be true here, meaning the client sent no id; Update requires the
            // opposite.
            if(!model.IsNew)
            {
                throw new ArgumentException("The model passed must not specify \"id\" field.", nameof(model));
            }

            // This check runs before any database work, so a connection string that carries
            // credentials never reaches the database manager.
            CheckConnectionParameters(model);
            AddOrUpdateDatabaseConnection(model, dbOperation);

            // Masking comes only after AddOrUpdateDatabaseConnection has saved the item, so the
            // encrypted value is what is stored and the mask is what the client sees.
            _dbPasswordObfuscator.ObfuscatePassword(model);

            this.LogAction(this._auditLogService, null, (DatabaseConnectionItem)model, null, "Request logged because of a triggered create on a database connection.", true);

            return model;
        }

        /// <summary>
        /// Gets existing database connection by primary key, updates its properties and saves the updated properties to the database.
        /// </summary>
        /// <param name="id">Unique identifier of the database connection to update.</param>
        /// <param name="model">The database connection properties to update.</param>
        /// <param name="dbOperation">Specifies database operation to run. Default is <see cref="DatabaseOperation.Connect"/>.</param>
        /// <returns>Updated database connection item.</returns>
        [HttpPut]
        public DatabaseConnectionItemModel Update(int id, [FromBody] DatabaseConnectionItemModel model, [FromUri] DatabaseOperation dbOperation = DatabaseOperation.Connect)
        {
            // The stored item is loaded before any change so the audit entry can compare its state
            // with the updated one.
            var originalItem = ((IDalService<DatabaseConnectionItem>)_dalServiceFactory.GetDatabaseConnectionService()).Get(id);

            _logger.Debug("[Update] Method called for dbOperation '{0}'.", dbOperation);

            ////id in the model must be set and match the one in the URL
            if (model.IsNew || model.Id != id)
            {
                throw new ArgumentException("The model passed must specify \"id\" field with value equal to the one provided in the URL.", nameof(model));
            }

            CheckConnectionParameters(model);

            _dbPasswordObfuscator.DeobfuscatePassword(model, _dbConnectionEncryptor, _dalServiceFactory, _systemConfiguration);

            AddOrUpdateDatabaseConnection(model, dbOperation);

            _dbPasswordObfuscator.ObfuscatePassword(model);

            this.LogAction(this._auditLogService, originalItem, (DatabaseConnectionItem)model, (DatabaseConnectionItem)model, "Request logged because of a triggered update on a database connection.", true);

            return model;
        }

        /// <summary>
        /// Acts only when the stored configuration has an empty target directory type or the type
        /// "NotConfigured"; any other type leaves both the configuration and the model unchanged.
        /// </summary>
        private void TryToConfigureTargetDirectory(DatabaseConnectionItemModel model)
        {
            var cfgService = _dalServiceFactory.GetConfigurationService();
            var config = cfgService.Get();
            if (string.IsNullOrEmpty(config.TargetDirectory.Type) || config.TargetDirectory.Type == "NotConfigured")
            {
                try
                {
                    // The default content owner must resolve to a directory user before anything
                    // is written, so a failed lookup leaves the stored configuration unchanged.
                    var defaults = ActiveDirectoryConfigurationHelper.GetDefaultActiceDirectorySettings();
                    var adDirReader = new ADTargetDirectory(defaults.Server, defaults.RootDomain, false, true, null, null);
                    var user = adDirReader.GetUserByDisplayIdentifier(defaults.ContentOwner);
                    // A missing user is turned into an exception so it takes the same catch path
                    // as a directory failure.
                    if (user == null) throw new ApplicationException("User not found");
                    config.TargetDirectory.Type = "ActiveDirectory";
                    config.TargetDirectory.AdditionalSettings["ActiveDirectoryAccessMethod"] = "LDAP";
                    config.TargetDirectory.AdditionalSettings["ActiveDirectoryAuthenticationType"] = "ServiceAccount";
                    config.TargetDirectory.AdditionalSettings["ActiveDirectoryRootDomain"] = defaults.RootDomain;
                    config.TargetDirectory.AdditionalSettings["ActiveDirectoryServer"] = defaults.Server;
                    config.TargetDirectory.ContentOwner = defaults.ContentOwner;
                    // The default settings are saved with LDAP access through a service account,
                    // and only then is the model told about them.
                    cfgService.Save(config);
                    model.WarningMessage = "Target directory was automatically configured with default settings. Please update it on 'Target Directory' tab if needed.";

                    model.AutoTargetDirectorySettings = new DatabaseConnectionItemModel.DefaultTargetDirectorySettings()
                    {
                        ActiveDirectoryRootDomain = defaults.RootDomain,
                        ActiveDirectoryServer = defaults.Server,
                        TargetDirectoryContentOwner = defaults.ContentOwner
                    };
                }
                catch
                {
                    // Any failure is reported only through WarningMessage; the create or update
                    // that called this method carries on.
                    model.WarningMessage = "Automatic target directory configuration failed. Please configure it manually on 'Target Directory' tab.";
                }
            }
        }

        /// <summary>
        /// Deletes a database connection with the specified <paramref name="id"/>.
        /// </summary>
        /// <param name="id">Unique identifier of the database connection to delete.</param>
        [HttpDelete]
        public void Delete(int id)
        {
            // A connection that any content source still uses as its cache database cannot be
            // deleted.
            if (_dalServiceFactory.GetContentService().GetByCacheDbUsed(id).Any()) throw new ApplicationException("Cannot delete database because it is being used by one of multiple content sources.");


            var dbConService = _dalServiceFactory.GetDatabaseConnectionService();

            ((IDalService<DatabaseConnectionItem>) dbConService).Delete(id);
            // Only the id is logged, since the item has already been deleted.
            this.LogAction(this._auditLogService, null, null, id, "Request logged because of a triggered delete on a database connection.", false);
        }

        /// <summary>
        /// Shared by Create and Update: it prepares the database, picks the service to save
        /// through, upgrades versions for a configuration database, rewires services around it,
        /// then encrypts and saves the model.
        /// </summary>
        private void AddOrUpdateDatabaseConnection(DatabaseConnectionItemModel model, DatabaseOperation dbOperation)
        {
            switch (dbOperation)
            {
                // Connect adjusts security on an existing database and then rejects one that is
                // already in use; Create builds a new database.
                case DatabaseOperation.Connect:
                    _databaseManager.AdjustDatabaseSecurity(model);
                    this.VerifyDatabase(model);
                    break;
                case DatabaseOperation.Create:
                    _databaseManager.CreateDatabase(model);
                    break;
                default:
                    // Any other enum value fails here, before anything is saved.
                    throw new ArgumentException($"Unsupported database operation: {dbOperation}", nameof(dbOperation));
            }

            // For a configuration database, the service is opened on the model's own connection
            // string, so the lookups below read the database that was just connected to or
            // created.
            var dbConService = model.Type == DatabaseConnectionType.ConfigurationDatabase
                ? _dalServiceFactory.GetDatabaseConnectionService(model.ConnectionString)  // this will use model connection string, which was just connected to instead of the current config 
                : _dalServiceFactory.GetDatabaseConnectionService();

            // if there is already a config DB defined in the DB, then it may be required to 
            // switch the config DB
            if (model.Type == DatabaseConnectionType.ConfigurationDatabase)
            {
                // Only one configuration database record is kept: if one already exists, the model
                // takes its Id so that the save targets that record.
                var configDbItem = dbConService.GetByType(DatabaseConnectionType.ConfigurationDatabase).FirstOrDefault();
                if (configDbItem != null)
                {
                    model.Id = configDbItem.Id;
                }
            }

            // The version is read before any upgrade, and this same value is copied to
            // model.Version at the end.
            var version = _databaseManager.GetVersion(model);
            _logger.Info($"Checking whether database upgrade is needed for database '{model.Title}'. (Current version is {version}.)");

            // Upgrades run only when connecting to an existing configuration database; a newly
            // created one is not checked here.
            if (model.Type == DatabaseConnectionType.ConfigurationDatabase && dbOperation == DatabaseOperation.Connect)
            {

                if (!_databaseManager.IsDatabaseLatestVersion(version))
                {
                    _logger.Info("Upgrading the configuration database");
                    _databaseManager.UpgradeDatabase(model);
                    _logger.Info("Configuration database was successfully upgraded");
                }

                // Each cache database recorded in the configuration database is checked and
                // upgraded in turn; an exception from an upgrade leaves the loop before the model
                // is saved.
                foreach (var db in dbConService.GetByType(DatabaseConnectionType.CacheDatabase))
                {
                    var cacheVersion = _databaseManager.GetVersion(db);
                    _logger.Info($"Checking whether database upgrade is needed for database '{db.Title}'. (Current version is {cacheVersion}.)");
                    if (!_databaseManager.IsDatabaseLatestVersion(cacheVersion))
                    {
                        _logger.Info("Upgrading cache database '" + db.Title + "'");
                        _databaseManager.UpgradeDatabase(db);
                        _logger.Info("Cache database '" + db.Title + "'");
                    }
                }
            }

            if (model.Type == DatabaseConnectionType.ConfigurationDatabase)
            {
                // From here on the factory uses the new connection string, so the services it
                // hands out below point at the new configuration database.
                _dalServiceFactory.SetConnectionString(model.ConnectionString);

                this.TryToConfigureTargetDirectory(model);

                //configure Local Job Provider - it has to have the same database connection string as the config database.
                var encryptedConnectionString = _dbConnectionEncryptor.EncryptDatabaseConnectionString(model.ConnectionString);
                _systemConfiguration.ConfigureLocalJobService(encryptedConnectionString, out _localJobServiceIsConfigured);

                //set local Engine for Local RallaRen Private Services 
                var localJobServiceConfiguration = _configurationJobFactory.CreateLocalConfigurationJob(_dalServiceFactory.GetJobServiceService());
                localJobServiceConfiguration.ConfigureLocalJobService(encryptedConnectionString, out _localJobServiceIsConfigured);
            }
            // Encryption happens only after every step that needs the plain connection string and
            // just before the save.
            _dbConnectionEncryptor.EncryptDatabaseConnection(model);
            ((IDalService <DorbeRex.Search.DataAccess.DatabaseConnectionItem>)dbConService).Save(model);
            // This is the version read before any upgrade; a database at version 3 that was
            // upgraded here is still reported as 3.
            model.Version = version;
        }

        /// <summary>
        /// Only Advanced mode is checked: a User ID, Password or Integrated Security in
        /// AdvancedConnectionString is rejected, so "Server=s;Database=d;Integrated Security=true"
        /// fails while "Server=s;Database=d" passes, and a malformed string makes the builder
        /// throw.
        /// </summary>
        private void CheckConnectionParameters(DatabaseConnectionItem db)
        {
            if (db.DatabaseConnectionMode == DatabaseConnectionMode.Advanced)
            {
                var b = new Microsoft.Data.SqlClient.SqlConnectionStringBuilder(db.AdvancedConnectionString);
                if (!string.IsNullOrEmpty(b.UserID) || !string.IsNullOrEmpty(b.Password) ||
                    b.IntegratedSecurity)
                {
                    throw new ApplicationException("Connection string may not contain security credentials (User Id, Password and Integrated Security)");
                }
            }
        }

        /// <summary>
        /// Called only on the Connect path of AddOrUpdateDatabaseConnection.
        /// </summary>
        private void VerifyDatabase(DatabaseConnectionItem db)
        {
            if (_databaseManager.CheckIfDatabaseIsUsedBySomeoneElse(db))
            {
                throw new Exception(
                    "The selected database is already used for something else. The scripts to create the Connectivity Hub tables will not run. Create a new database or connect to an existing one with a different name.");
            }

            // A configuration database skips the check against stored connection records.
            if (db.Type == DatabaseConnectionType.ConfigurationDatabase) return;

            var dbConService = _dalServiceFactory.GetDatabaseConnectionService();
            // Any other type is rejected when a stored connection item already matches this
            // database.
            if (dbConService.CheckDatabaseConnectionItemsExists(db))
            {
                throw new Exception(
                    "The selected database is already in use. Create a new database or connect to an existing one with a different name.");
            }
        }
    }
}
