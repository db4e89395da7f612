/*
 * Single entry point that hands out the data-access services used across the program. Most getters
 * take no arguments, and the factory's own connection string is read and written through
 * GetConnectionString and SetConnectionString. Services tied to a cache database take its
 * connection string instead: crawl job, permanent change log, crawl log, crawl queue, and
 * optionally the distributed job service. Item and temp item services take a
 * DatabaseConnectionItem. The audit log service and one database-connection overload take an
 * explicit connection string.
 */
using DorbeRex.Search.DataAccess.BackupAndRestore;

namespace DorbeRex.Search.DataAccess
{
    public interface IDalServiceFactory
    {
        string GetConnectionString();
        void SetConnectionString(string connectionString);


        IConfigurationService GetConfigurationService();

        IJobDefinitionService GetJobDefinitionService();

        IJobHistoryService GetJobHistoryService();

        IReportCrawlDataService GetReportCrawlDataService();

        /// <summary>
        /// Takes a connection string argument, unlike most getters here.
        /// </summary>
        IAuditLogService GetAuditLogService(string connectionString);

        IReportErrorDetailsService GetReportErrorDetailsService();

        IConnectionService<ConnectionItem> GetConnectionService();

        /// <summary>
        /// Ws variant of the connection service, typed to WsConnectionItem.
        /// </summary>
        IConnectionService<WsConnectionItem> GetWsConnectionService();

        IContentService<ContentItem> GetContentService();

        IContentService<WsContentItem> GetWsContentService();

        /// <summary>
        /// Returns IMailboxService, whose items are DatastoreItem records, under the datastore
        /// name.
        /// </summary>
        IMailboxService GetDatastoreService();

        IUserMappingService GetUserMappingService();

        IGroupMappingService GetGroupMappingService();

        IGroupMembershipService GetGroupMembershipService();

        IDatabaseConnectionService GetDatabaseConnectionService();

        /// <summary>
        /// Overload that takes a connection string; the parameterless one above does not.
        /// </summary>
        IDatabaseConnectionService GetDatabaseConnectionService(string conectionString);

        ILogService GetLogService();

        IAdPrincipalService GetAdPrincipalService();

        IContentSourceMetadataPropertyService GetContentSourceMetadataPropertyService();

        IDatasetMetadataPropertyService GetDatasetMetadataPropertyService();


        /// <summary>
        /// SQL variants of the connection and content services.
        /// </summary>
        IConnectionService<SqlConnectionItem> GetSqlConnectionService();

        IContentService<SqlContentItem> GetSqlContentService();

        IDestinationService GetDestinationService();

        /// <summary>
        /// Dataset services come in a base form and SQL and Ws forms, each typed to its own item
        /// class.
        /// </summary>
        IDsContentService<DsContentItem> GetDsContentService();

        IDsContentService<SqlDatasetContentItem> GetSqlDsContentService();

        IDsContentService<WsDatasetContentItem> GetWsDsContentService();

        IDsConnectionService<DsConnectionItem> GetDsConnectionService();

        IDsConnectionService<SqlDatasetConnectionItem> GetSqlDsConnectionService();

        IDsConnectionService<WsDatasetConnectionItem> GetWsDsConnectionService();

        /// <summary>
        /// Bound to the given database connection rather than to the factory's connection string.
        /// </summary>
        IItemService GetItemService(DatabaseConnectionItem dbConnection);

        /// <summary>
        /// Also takes the name of the temp table to work on.
        /// </summary>
        ITempItemService GetTempItemService(DatabaseConnectionItem dbConnection, string tempTableName);

        /// <summary>
        /// Crawl services below take the cache database connection string per call.
        /// </summary>
        ICrawlJobService GetCrawlJobService(string cacheConnectionString);

        /// <summary>
        /// The distributed job queue of the given cache database; without one, the queue and the
        /// services' heartbeats of the configuration database.
        /// </summary>
        IDistributedJobService GetDistributedJobService(string cacheConnectionString = null);

        /// <summary>
        /// Despite its name, returns IFarmServerService, which extends
        /// IJobServiceService&lt;JobServiceItem&gt;.
        /// </summary>
        IFarmServerService GetJobServiceService();

        IPermanentChangeLogService GetPermanentChangeLogService(string cacheConnectionString);

        ICrawlLogService GetCrawlLogService(string cacheConnectionString);

        ICrawlQueueService GetCrawlQueueService(string cacheConnectionString);

        IRepositoryService GetRepositoryService();

        ITypeDefinitionService GetTypeDefinitionService();

        IMetadataDefinitionService GetMetadataDefinitionService();

        IGroupLevelService GetGroupLevelService();

        ISecurityMapper GetSecurityMapper();

        IBackupService GetBackupService();

        IExportImportService GetExportImportService();

        /// <summary>
        /// ACL groups service, taking no connection argument.
        /// </summary>
        IAclGroupsService GetAclGroupsService();
    }
}
