using DorbeRex.Search.DataAccess.DbImpl;
using DorbeRex.Search.DataAccess.DbImpl.Mappers;

namespace DorbeRex.Search.DataAccess
{
    /// <summary>
    /// Creates instances of the database services of a given connection string.
    /// </summary>
    public class DalServiceFactory : IDalServiceFactory
    {
        /// <summary>
        /// Initializes a new instance of the DalServiceFactory class using the specified database connection string. All services are initialized to use this database access.
        /// </summary>
        /// <param name="connectionString">Database connection string.</param>
        public DalServiceFactory(string connectionString)
        {
            // Every service below uses this string unless a method takes its own. Null is not
            // checked here.
            _connectionString = connectionString;
        }

        #region IDalServiceFactory Members

        public string GetConnectionString()
        {
            return _connectionString;
        }

        /// <summary>
        /// Changes only services created after this call; services already handed out keep the old
        /// string.
        /// </summary>
        public void SetConnectionString(string connectionString)
        {
            _connectionString = connectionString;
        }

        /// <summary>
        /// Initializes a new instance of the DbItemService class using the given database connection item.
        /// </summary>
        /// <param name="dbConnection">non-null item, <see cref="DatabaseConnectionItem">DatabaseConnectionItem</see></param>
        /// <returns>An instance of the DbItemService class.</returns>
        public IItemService GetItemService(DatabaseConnectionItem dbConnection)
        {
            // Does not use the factory's connection string; the service gets its database from the
            // item passed in.
            return new DbItemService(dbConnection);
        }

        /// <summary>
        /// The items of one crawl in a temporary table of the given cache database.
        /// </summary>
        public ITempItemService GetTempItemService(DatabaseConnectionItem dbConnection, string tempTableName)
        {
            return new DbTempItemService(dbConnection, tempTableName);
        }

        /// <summary>
        /// Initializes a new instance of the DbDatasetMetadataPropertyService class using the database connection of this factory.
        /// </summary>
        /// <returns>An instance of the DbDatasetMetadataPropertyService class.</returns>
        public IDatasetMetadataPropertyService GetDatasetMetadataPropertyService()
        {
            return new DbDatasetMetadataPropertyService(_connectionString);
        }

        /// <summary>
        /// Initializes a new instance of the DbSqlConnectionService class using the database connection of this factory.
        /// </summary>
        /// <returns>An instance of the DbSqlConnectionService class.</returns>
        public IConnectionService<SqlConnectionItem> GetSqlConnectionService()
        {
            return new DbSqlConnectionService(_connectionString);
        }

        /// <summary>
        /// Initializes a new instance of the DbSqlContentService class using the database connection of this factory.
        /// </summary>
        /// <returns>An instance of the DbSqlContentService class.</returns>
        public IContentService<SqlContentItem> GetSqlContentService()
        {
            return new DbSqlContentService(_connectionString);
        }

        /// <summary>
        /// Initializes a new instance of the DbWsConnectionService class using the database connection of this factory.
        /// </summary>
        /// <returns>An instance of the DbWsConnectionService class.</returns>
        public IConnectionService<WsConnectionItem> GetWsConnectionService()
        {
            return new DbWsConnectionService(_connectionString);
        }

        /// <summary>
        /// Initializes a new instance of the DbDatastoreService class using the database connection of this factory.
        /// </summary>
        /// <returns>An instance of the DbDatastoreService class.</returns>
        public IMailboxService GetDatastoreService()
        {
            return new DbDatastoreService(_connectionString);
        }

        /// <summary>
        /// Initializes a new instance of the DbConnectionService class using the database connection of this factory.
        /// </summary>
        /// <returns>An instance of the DbConnectionService class.</returns>
        public IConnectionService<ConnectionItem> GetConnectionService()
        {
            return new DbConnectionService<ConnectionItem>(_connectionString);
        }

        /// <summary>
        /// Initializes a new instance of the DbDsConnectionService class using the database connection of this factory.
        /// </summary>
        /// <returns>An instance of the DbDsConnectionService class.</returns>
        public IDsConnectionService<DsConnectionItem> GetDsConnectionService()
        {
            return new DbDsConnectionService<DsConnectionItem>(_connectionString);
        }

        /// <summary>
        /// Initializes a new instance of the DbWsDsConnectionService class using the database connection of this factory.
        /// </summary>
        /// <returns>An instance of the DbWsDsConnectionService class.</returns>
        public IDsConnectionService<WsDatasetConnectionItem> GetWsDsConnectionService()
        {
            return new DbWsDsConnectionService(_connectionString);
        }

        /// <summary>
        /// Initializes a new instance of the DbSqlDsConnectionService class using the database connection of this factory.
        /// </summary>
        /// <returns>An instance of the DbSqlDsConnectionService class.</returns>
        public IDsConnectionService<SqlDatasetConnectionItem> GetSqlDsConnectionService()
        {
            return new DbSqlDsConnectionService(_connectionString);
        }

        /// <summary>
        /// Initializes a new instance of the DbDsContentService class using the database connection of this factory.
        /// </summary>
        /// <returns>An instance of the DbDsContentService class.</returns>
        public IDsContentService<DsContentItem> GetDsContentService()
        {
            return new DbDsContentService<DsContentItem>(_connectionString);
        }

        /// <summary>
        /// Initializes a new instance of the DbWsDsContentService class using the database connection of this factory.
        /// </summary>
        /// <returns>An instance of the DbWsDsContentService class.</returns>
        public IDsContentService<WsDatasetContentItem> GetWsDsContentService()
        {
            return new DbWsDsContentService(_connectionString);
        }

        /// <summary>
        /// Initializes a new instance of the DbSqlDsContentService class using the database connection of this factory.
        /// </summary>
        /// <returns>An instance of the DbSqlDsContentService class.</returns>
        public IDsContentService<SqlDatasetContentItem> GetSqlDsContentService()
        {
            return new DbSqlDsContentService(_connectionString);
        }

        /// <summary>
        /// Initializes a new instance of the DbUserMappingService class using the database connection of this factory.
        /// </summary>
        /// <returns>An instance of the DbUserMappingService class.</returns>
        public IUserMappingService GetUserMappingService()
        {
            return new DbUserMappingService(_connectionString);
        }

        /// <summary>        
        /// Initializes a new instance of the DbGroupService class using the database connection of this factory.
        /// </summary>
        /// <returns>An instance of the DbGroupService class.</returns>
        public IGroupMappingService GetGroupMappingService()
        {
            return new DbGroupService(_connectionString);
        }

        /// <summary>
        /// Initializes a new instance of the DbConfigurationService class using the database connection of this factory.
        /// </summary>
        /// <returns>An instance of the DbConfigurationService class.</returns>
        public IConfigurationService GetConfigurationService()
        {
            return new DbConfigurationService(_connectionString);
        }

        /// <summary>
        /// Initializes a new instance of the DbJobDefinitionService class using the database connection of this factory.
        /// </summary>
        /// <returns>An instance of the DbJobDefinitionService class.</returns>
        public IJobDefinitionService GetJobDefinitionService()
        {
            return new DbJobDefinitionService(_connectionString);
        }

        /// <summary>
        /// Initializes a new instance of the DbJobHistoryService class using the database connection of this factory.
        /// </summary>
        /// <returns>An instance of the DbJobHistoryService class.</returns>
        public IJobHistoryService GetJobHistoryService()
        {
            return new DbJobHistoryService(_connectionString);
        }

        /// <summary>
        /// Initializes a new instance of the DbReportCrawlDataService class using the database connection of this factory.
        /// </summary>
        /// <returns>An instance of the DbReportCrawlDataService class.</returns>
        public IReportCrawlDataService GetReportCrawlDataService()
        {
            return new DbReportCrawlDataService(_connectionString);
        }

        /// <summary>
        /// Initializes a new instance of the DbReportErrorDetailsService class using the database connection of this factory.
        /// </summary>
        /// <returns>An instance of the DbReportErrorDetailsService class.</returns>
        public IReportErrorDetailsService GetReportErrorDetailsService()
        {
            return new DbReportErrorDetailsService(_connectionString);
        }

        /// <summary>
        /// Initializes a new instance of the DbAuditLogService class using the database connections of this factory or if
        /// the cacheConnectionString argument is not null or empty it will use that as the connection string for the audit logs.
        /// </summary>
        /// <param name="cacheConnectionString">Database connection string.</param>
        /// <returns>An instance of the DbAuditLogService class.</returns>
        public IAuditLogService GetAuditLogService(string cacheConnectionString)
        {
            // A null or empty cache string falls back to the main configuration database, so audit
            // logs are still written without a separate cache database.
            if (string.IsNullOrEmpty(cacheConnectionString))
            {
                return new DbAuditLogService(_connectionString);
            }

            return new DbAuditLogService(cacheConnectionString);
        }

        /// <summary>  
        /// Initializes a new instance of the DbContentService class using the database connection of this factory.
        /// </summary>
        /// <returns>An instance of the DbContentService class.</returns>
        public IContentService<ContentItem> GetContentService()
        {
            return new DbContentService<ContentItem>(_connectionString);
        }

        /// <summary>
        /// Initializes a new instance of the DbWsContentService class using the database connection of this factory.
        /// </summary>
        /// <returns>An instance of the DbWsContentService class.</returns>
        public IContentService<WsContentItem> GetWsContentService()
        {
            return new DbWsContentService(_connectionString);
        }

        /// <summary>
        /// Initializes a new instance of the DbContentSourceMetadataPropertyService class using the database connection of this factory.
        /// </summary>
        /// <returns>An instance of the DbContentSourceMetadataPropertyService class.</returns>
        public IContentSourceMetadataPropertyService GetContentSourceMetadataPropertyService()
        {
            return new DbContentSourceMetadataPropertyService(_connectionString);
        }

        /// <summary>
        /// Initializes a new instance of the DbDatabaseConnectionService class using the database connection of this factory.
        /// </summary>
        /// <returns>An instance of the DbDatabaseConnectionService class.</returns>
        public IDatabaseConnectionService GetDatabaseConnectionService()
        {
            return new DbDatabaseConnectionService(_connectionString);
        }

        /// <summary>
        /// Initializes a new instance of the DbDatabaseConnectionService class using the given connection string.
        /// </summary>
        /// <returns>An instance of the DbDatabaseConnectionService class.</returns>
        public IDatabaseConnectionService GetDatabaseConnectionService(string connectionString)
        {
            return new DbDatabaseConnectionService(connectionString);
        }

        /// <summary>
        /// Initializes a new instance of the DbLogService class using the database connection of this factory.
        /// </summary>
        /// <returns>An instance of the DbLogService class.</returns>
        public IAdPrincipalService GetAdPrincipalService()
        {
            return new DbAdPrincipalService(_connectionString);
        }

        public ILogService GetLogService()
        {
            return new DbLogService(_connectionString);
        }

        /// <summary>
        /// Initializes a new instance of the DbDestinationService class using the database connection of this factory.
        /// </summary>
        /// <returns>An instance of the DbDestinationService class.</returns>
        public IDestinationService GetDestinationService()
        {
            return new DbDestinationService(_connectionString);
        }

        /// <summary>
        /// Initializes a new instance of the DbCrawlJobService class using the database connection of this factory and the given cacheConnectionString.
        /// </summary>
        /// <param name="cacheConnectionString">Database connection string.</param>
        /// <returns>An instance of the DbCrawlJobService class.</returns>
        public ICrawlJobService GetCrawlJobService(string cacheConnectionString)
        {
            // Main and cache databases are passed separately; with no cache string both point to
            // the main database.
            if (string.IsNullOrEmpty(cacheConnectionString))
            {
                return new DbCrawlJobService(_connectionString, _connectionString);
            }

            return new DbCrawlJobService(_connectionString, cacheConnectionString);
        }

        /// <summary>
        /// Initializes a new instance of the DbDistributedJobService class using the database connection of this factory and the given cacheConnectionString.
        /// </summary>
        /// <param name="cacheConnectionString">Database connection string; null or empty for the database of this factory.</param>
        /// <returns>An instance of the DbDistributedJobService class.</returns>
        public IDistributedJobService GetDistributedJobService(string cacheConnectionString = null)
        {
            return new DbDistributedJobService(_connectionString, string.IsNullOrEmpty(cacheConnectionString) ? _connectionString : cacheConnectionString);
        }

        /// <summary>
        /// Initializes a new instance of the DbFarmServerService class using the database connection of this factory.
        /// </summary>
        /// <returns>An instance of the IFarmServerService class.</returns>
        public IFarmServerService GetJobServiceService()
        {
            return new DbFarmServerService(_connectionString);
        }

        /// <summary>
        /// Initializes a new instance of the DbPermanentChangeLogService class using the specified cacheConnectionString argument.
        /// </summary>
        /// <param name="cacheConnectionString">Database connection string.</param>
        /// <returns>An instance of the DbPermanentChangeLogService class.</returns>
        public IPermanentChangeLogService GetPermanentChangeLogService(string cacheConnectionString)
        {
            // Same fallback as for audit logs: no cache string means the main database.
            if (string.IsNullOrEmpty(cacheConnectionString))
            {
                return new DbPermanentChangeLogService(_connectionString);
            }

            return new DbPermanentChangeLogService(cacheConnectionString);
        }

        /// <summary>
        /// Initializes a new instance of the DbCrawlLogService class using the given cacheConnectionString argument.
        /// </summary>
        /// <param name="cacheConnectionString">Database connection string.</param>
        /// <returns>An instance of the DbCrawlLogService class.</returns>
        public ICrawlLogService GetCrawlLogService(string cacheConnectionString)
        {
            if (string.IsNullOrEmpty(cacheConnectionString))
            {
                return new DbCrawlLogService(_connectionString);
            }

            return new DbCrawlLogService(cacheConnectionString);
        }

        /// <summary>
        /// Initializes a new instance of the DbCrawlQueueService class using the given cacheConnectionString argument.
        /// </summary>
        /// <param name="cacheConnectionString">Database connection string.</param>
        /// <returns>An instance of the DbCrawlQueueService class.</returns>
        public ICrawlQueueService GetCrawlQueueService(string cacheConnectionString)
        {
            if (string.IsNullOrEmpty(cacheConnectionString))
            {
                return new DbCrawlQueueService(_connectionString);
            }

            return new DbCrawlQueueService(cacheConnectionString);
        }

        /// <summary>
        /// Initializes a new instance of the DbRepositoryService class using the database connection of this factory.
        /// </summary>
        /// <returns>An instance of the DbRepositoryService class.</returns>
        public IRepositoryService GetRepositoryService()
        {
            return new DbRepositoryService(_connectionString);
        }

        /// <summary>
        /// Initializes a new instance of the DbTypeDefinitionService class using the database connection of this factory.
        /// </summary>
        /// <returns>An instance of the DbTypeDefinitionService class.</returns>
        public ITypeDefinitionService GetTypeDefinitionService()
        {
            return new DbTypeDefinitionService(_connectionString);
        }

        /// <summary>
        /// Initializes a new instance of the DbMetadataDefinitionService class using the database connection of this factory.
        /// </summary>
        /// <returns>An instance of the DbMetadataDefinitionService class.</returns>
        public IMetadataDefinitionService GetMetadataDefinitionService()
        {
            return new DbMetadataDefinitionService(_connectionString);
        }

        /// <summary>
        /// Initializes a new instance of the DbGroupMembershipService class using the database connection of this factory.
        /// </summary>
        /// <returns>An instance of the DbGroupMembershipService class.</returns>
        public IGroupMembershipService GetGroupMembershipService()
        {
            return new DbGroupMembershipService(_connectionString);
        }

        /// <summary>
        /// Initializes a new instance of the DbGroupLevelService class using the database connection of this factory.
        /// </summary>
        /// <returns>An instance of the DbGroupLevelService class.</returns>
        public IGroupLevelService GetGroupLevelService()
        {
            return new DbGroupLevelService(_connectionString);
        }

        /// <summary>
        /// Initializes a new instance of the SecurityMapper class.
        /// </summary>
        /// <returns>An instance of the SecurityMapper class.</returns>
        public ISecurityMapper GetSecurityMapper()
        {
            // Built without a connection string; the shown code gives it no database.
            return new SecurityMapper();
        }

        public IBackupService GetBackupService()
        {
            // Given the whole factory rather than one string, so a backup can reach every service;
            // a later SetConnectionString also affects services it creates afterwards.
            return new DbBackupService(this);
        }

        public IExportImportService GetExportImportService()
        {
            // Takes the factory for the same reason as the backup service.
            return new DbExportImportService(this);
        }

        /// <summary>
        /// Initializes a new instance of the DbAclGroupsService class using the database connection of this factory.
        /// </summary>
        /// <returns>An instance of the DbAclGroupsService class.</returns>
        public IAclGroupsService GetAclGroupsService()
        {
            return new DbAclGroupsService(_connectionString);
        }
        #endregion

        private string _connectionString;
    }
}
