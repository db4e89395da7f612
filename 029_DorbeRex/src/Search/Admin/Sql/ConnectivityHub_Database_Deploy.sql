-- Schema of the configuration, cache and audit databases (one script for all three).
-- DatabaseManager.DeployDbTables reads this file from beside DorbeRex.Search.Common.dll and
-- runs it batch by batch, split on "GO" followed by white space.
CREATE TABLE Version (VersionMajor INT NOT NULL, VersionMinor INT NOT NULL)
GO
CREATE TABLE ConfigurationSettings (Id INT IDENTITY PRIMARY KEY, Name NVARCHAR(450) NOT NULL, TextValue NVARCHAR(MAX), BoolValue BIT, DateTimeValue DATETIME, IntValue INT, DoubleValue FLOAT)
GO
CREATE TABLE DatabaseConnections (Id INT IDENTITY PRIMARY KEY, Title NVARCHAR(MAX), Type NVARCHAR(100), AdvancedConnectionString NVARCHAR(MAX), DBConnMode NVARCHAR(100), DBAuthenticationType NVARCHAR(100),
  UserId NVARCHAR(MAX), Password NVARCHAR(MAX), ServerName NVARCHAR(MAX), DatabaseName NVARCHAR(MAX), LastQueueSyncTime DATETIME,
  CreatedAt DATETIME NOT NULL DEFAULT GETUTCDATE(), ModifiedAt DATETIME NOT NULL DEFAULT GETUTCDATE())
GO
CREATE TABLE Connections (Id INT IDENTITY PRIMARY KEY, Title NVARCHAR(450) NOT NULL, Type NVARCHAR(100), TypeSpecificData NVARCHAR(MAX),
  MasterSecurityConnectionId INT, AdGroupCreationMode NVARCHAR(100), ExpandedGroupChangeHandling BIT NOT NULL DEFAULT 0, AdDelayedGroupSync BIT NOT NULL DEFAULT 0,
  AdUsersOnlySync BIT NOT NULL DEFAULT 0, AdGroupExpansionThreshold INT NOT NULL DEFAULT 0, AdDynamicGroupNameTemplate NVARCHAR(MAX), AdCreateAllUsersGroup BIT NOT NULL DEFAULT 0,
  ChangeLogPattern NVARCHAR(MAX), CreatedAt DATETIME NOT NULL DEFAULT GETUTCDATE(), ModifiedAt DATETIME NOT NULL DEFAULT GETUTCDATE())
GO
CREATE TABLE ContentSources (Id INT IDENTITY PRIMARY KEY, Title NVARCHAR(450) NOT NULL, Type NVARCHAR(100), TypeSpecificData NVARCHAR(MAX),
  ConnectionId INT, DestinationId INT, TargetIndex NVARCHAR(450), CacheDatabaseConnectionId INT, EnableIndexing BIT NOT NULL DEFAULT 0,
  MaxFileSize INT NOT NULL DEFAULT 0, MaxTextSize INT NOT NULL DEFAULT 0, MaxPageSize INT NOT NULL DEFAULT 0, PropertyPrefix NVARCHAR(MAX),
  DefaultIsActive BIT NOT NULL DEFAULT 0, DefaultIsRefinable BIT NOT NULL DEFAULT 0, DefaultIsRetrievable BIT NOT NULL DEFAULT 0, DefaultIsSearchable BIT NOT NULL DEFAULT 0,
  DefaultIsFullTextIndex BIT NOT NULL DEFAULT 0, DefaultIsExactMatch BIT NOT NULL DEFAULT 0, DefaultIsSortable BIT NOT NULL DEFAULT 0,
  FullCrawlSchedule NVARCHAR(MAX), IncrementalCrawlSchedule NVARCHAR(MAX), CrawlStartDate DATETIME, DatasetMappingsData NVARCHAR(MAX), FullCrawlNeeded BIT NOT NULL DEFAULT 0,
  TroubleshootStartDate DATETIME, ItemAuthor NVARCHAR(MAX), ScriptableData NVARCHAR(MAX), UnstructuredDataOption NVARCHAR(MAX), ItemExtension NVARCHAR(MAX),
  ItemTitle NVARCHAR(MAX), ItemUrl NVARCHAR(MAX), ItemContainerUrl NVARCHAR(MAX), ExtraScript NVARCHAR(MAX), FilterScript NVARCHAR(MAX), SecurityAclScript NVARCHAR(MAX),
  CewsOutputProperties NVARCHAR(MAX), PostProcessingMethod NVARCHAR(MAX), PipelineServiceUrl NVARCHAR(MAX), PushIncrementalCrawlMode BIT NOT NULL DEFAULT 0,
  MasterContentId INT, TargetSpecificParameters NVARCHAR(MAX), CreatedAt DATETIME NOT NULL DEFAULT GETUTCDATE(), ModifiedAt DATETIME NOT NULL DEFAULT GETUTCDATE())
GO
CREATE TABLE Destinations (Id INT IDENTITY PRIMARY KEY, Title NVARCHAR(450) NOT NULL, LastSynchronized DATETIME, SyncId INT NOT NULL DEFAULT 0, LastSyncDuration FLOAT,
  Handler NVARCHAR(MAX), CustomParameterValues NVARCHAR(MAX), TargetSystemAuthData NVARCHAR(MAX), MaxSyncThreads INT NOT NULL DEFAULT 0,
  IncludedFileExtensions NVARCHAR(MAX), ExcludedFileExtensions NVARCHAR(MAX), AllowItemsWithNoExtension BIT NOT NULL DEFAULT 0, SecurityModel NVARCHAR(100),
  LastSyncStatus NVARCHAR(MAX), CreatedAt DATETIME NOT NULL DEFAULT GETUTCDATE(), ModifiedAt DATETIME NOT NULL DEFAULT GETUTCDATE())
GO
CREATE TABLE DatasetConnections (Id INT IDENTITY PRIMARY KEY, Title NVARCHAR(450) NOT NULL, Type NVARCHAR(100), TypeSpecificData NVARCHAR(MAX), ContentType NVARCHAR(100),
  CreatedAt DATETIME NOT NULL DEFAULT GETUTCDATE(), ModifiedAt DATETIME NOT NULL DEFAULT GETUTCDATE())
GO
CREATE TABLE Datasets (Id INT IDENTITY PRIMARY KEY, Title NVARCHAR(450) NOT NULL, Type NVARCHAR(100), TypeSpecificData NVARCHAR(MAX), DatasetConnectionId INT,
  CacheCapacity INT NOT NULL DEFAULT 0, CacheTimeout INT NOT NULL DEFAULT 0, EnableCaching BIT NOT NULL DEFAULT 0, ScriptLibrary NVARCHAR(MAX), ParametersData NVARCHAR(MAX),
  PropertyPrefix NVARCHAR(MAX), DefaultIsActive BIT NOT NULL DEFAULT 0, DefaultIsRefinable BIT NOT NULL DEFAULT 0, DefaultIsRetrievable BIT NOT NULL DEFAULT 0,
  DefaultIsSearchable BIT NOT NULL DEFAULT 0, DefaultIsFullTextIndex BIT NOT NULL DEFAULT 0, DefaultIsExactMatch BIT NOT NULL DEFAULT 0, DefaultIsSortable BIT NOT NULL DEFAULT 0,
  CreatedAt DATETIME NOT NULL DEFAULT GETUTCDATE(), ModifiedAt DATETIME NOT NULL DEFAULT GETUTCDATE())
GO
CREATE TABLE MetadataProperties (Id INT IDENTITY PRIMARY KEY, Title NVARCHAR(MAX), Type NVARCHAR(100), TypeSpecificData NVARCHAR(MAX), ContentSourceId INT, DatasetId INT,
  PropertyType NVARCHAR(100), ValueType NVARCHAR(100), IsManuallyCreated BIT NOT NULL DEFAULT 0, Value NVARCHAR(MAX), TargetSystemMetadataPropertyIds NVARCHAR(MAX),
  Description NVARCHAR(MAX), MetadataSettings NVARCHAR(MAX), TargetSpecificParameters NVARCHAR(MAX), ComputedColumn NVARCHAR(MAX),
  CreatedAt DATETIME NOT NULL DEFAULT GETUTCDATE(), ModifiedAt DATETIME NOT NULL DEFAULT GETUTCDATE())
GO
CREATE TABLE Datastores (Id INT IDENTITY PRIMARY KEY, Title NVARCHAR(MAX), ConnectionId INT NOT NULL, SourceId NVARCHAR(MAX), Url NVARCHAR(MAX), Description NVARCHAR(MAX),
  ContentOwner NVARCHAR(MAX), ContentOwnerSid NVARCHAR(MAX), IsActive BIT NOT NULL DEFAULT 0, IsValid BIT NOT NULL DEFAULT 0, SynchronizedAt DATETIME, Alerts NVARCHAR(MAX),
  CreatedAt DATETIME NOT NULL DEFAULT GETUTCDATE(), ModifiedAt DATETIME NOT NULL DEFAULT GETUTCDATE())
GO
CREATE TABLE GroupMappings (Id INT IDENTITY PRIMARY KEY, Title NVARCHAR(MAX), ConnectionId INT NOT NULL, SourceId NVARCHAR(450), AdAccount NVARCHAR(450), AdSid NVARCHAR(MAX),
  IsActive BIT NOT NULL DEFAULT 0, Status NVARCHAR(100), Type NVARCHAR(100), IsSynchronized BIT NOT NULL DEFAULT 0, Alerts NVARCHAR(MAX), TargetDirectoryId NVARCHAR(450),
  IsManuallyDefined BIT NOT NULL DEFAULT 0, IsUsed BIT NOT NULL DEFAULT 0, CreatedAt DATETIME NOT NULL DEFAULT GETUTCDATE(), ModifiedAt DATETIME NOT NULL DEFAULT GETUTCDATE())
GO
CREATE TABLE UserMappings (Id INT IDENTITY PRIMARY KEY, Title NVARCHAR(MAX), ConnectionId INT NOT NULL, SourceId NVARCHAR(450), AdAccount NVARCHAR(450), AdSid NVARCHAR(MAX),
  IsActive BIT NOT NULL DEFAULT 0, IsValid BIT NOT NULL DEFAULT 0, Alerts NVARCHAR(MAX), IsManuallyDefined BIT NOT NULL DEFAULT 0, IsUsed BIT NOT NULL DEFAULT 0,
  CreatedAt DATETIME NOT NULL DEFAULT GETUTCDATE(), ModifiedAt DATETIME NOT NULL DEFAULT GETUTCDATE())
GO
-- GroupUser: user mapping Id is a member of group mapping ParentId; GroupGroup: group mapping Id is a member of group mapping ParentId.
CREATE TABLE GroupUser (ConnectionId INT NOT NULL, ParentId INT NOT NULL, Id INT NOT NULL, ModifiedAt DATETIME NOT NULL DEFAULT GETUTCDATE())
GO
CREATE TABLE GroupGroup (ConnectionId INT NOT NULL, ParentId INT NOT NULL, Id INT NOT NULL, ModifiedAt DATETIME NOT NULL DEFAULT GETUTCDATE())
GO
CREATE TABLE GroupLevel (ConnectionId INT NOT NULL, GroupId INT NOT NULL, Level NVARCHAR(450) NOT NULL, ModifiedAt DATETIME NOT NULL DEFAULT GETUTCDATE())
GO
CREATE TABLE JobDefinitions (Id INT IDENTITY PRIMARY KEY, Title NVARCHAR(450) NOT NULL, Type NVARCHAR(100), Handler NVARCHAR(MAX), Description NVARCHAR(MAX),
  AllowSchedule BIT NOT NULL DEFAULT 0, Recoverable BIT NOT NULL DEFAULT 0, Pausable BIT NOT NULL DEFAULT 0,
  CreatedAt DATETIME NOT NULL DEFAULT GETUTCDATE(), ModifiedAt DATETIME NOT NULL DEFAULT GETUTCDATE())
GO
CREATE TABLE JobHistory (Id INT IDENTITY PRIMARY KEY, JobId NVARCHAR(450), JobTitle NVARCHAR(MAX), StartTime DATETIME, EndTime DATETIME, Status NVARCHAR(100),
  StatusMessage NVARCHAR(MAX), ErrorDetails NVARCHAR(MAX), Alerts NVARCHAR(MAX), JobScopeId NVARCHAR(450), FailedPage NVARCHAR(MAX), ContentId INT,
  CrawlStatistics NVARCHAR(MAX), HeartBeat DATETIME, InitEndTime DATETIME, CleanupStartTime DATETIME, InitStatus NVARCHAR(100),
  ProcessedByCrawlReporting BIT NOT NULL DEFAULT 0, CreatedAt DATETIME NOT NULL DEFAULT GETUTCDATE(), ModifiedAt DATETIME NOT NULL DEFAULT GETUTCDATE())
GO
CREATE TABLE Logging (Id INT IDENTITY PRIMARY KEY, Job NVARCHAR(MAX), LogLevel NVARCHAR(100), Message NVARCHAR(MAX), JobRun INT, JobId NVARCHAR(450), Source NVARCHAR(MAX),
  CreatedAt DATETIME NOT NULL DEFAULT GETUTCDATE(), ModifiedAt DATETIME NOT NULL DEFAULT GETUTCDATE())
GO
CREATE TABLE AuditLog (Id INT IDENTITY PRIMARY KEY, Action NVARCHAR(MAX), OldValues NVARCHAR(MAX), NewValues NVARCHAR(MAX), RequestPayload NVARCHAR(MAX),
  Differences NVARCHAR(MAX), Description NVARCHAR(MAX), ApiRoute NVARCHAR(MAX), ChangedBy NVARCHAR(MAX), ChangedAt DATETIME NOT NULL DEFAULT GETUTCDATE(),
  CreatedAt DATETIME NOT NULL DEFAULT GETUTCDATE(), ModifiedAt DATETIME NOT NULL DEFAULT GETUTCDATE())
GO
CREATE TABLE REP_CrawlData (Id INT IDENTITY PRIMARY KEY, CrawlId INT NOT NULL, CrawlTitle NVARCHAR(MAX), Status NVARCHAR(100), Message NVARCHAR(MAX),
  StartTime DATETIME, EndTime DATETIME, Duration INT, SuccessfullItemsCount INT NOT NULL DEFAULT 0, ErrorItemsCount INT NOT NULL DEFAULT 0,
  WarningItemsCount INT NOT NULL DEFAULT 0, CreatedAt DATETIME NOT NULL DEFAULT GETUTCDATE(), ModifiedAt DATETIME NOT NULL DEFAULT GETUTCDATE())
GO
CREATE TABLE REP_ErrorDetails (Id INT IDENTITY PRIMARY KEY, CrawlId INT NOT NULL, Source NVARCHAR(MAX), Message NVARCHAR(MAX), Type NVARCHAR(100), ItemType NVARCHAR(100),
  ItemCount INT NOT NULL DEFAULT 0, CreatedAt DATETIME NOT NULL DEFAULT GETUTCDATE(), ModifiedAt DATETIME NOT NULL DEFAULT GETUTCDATE())
GO
CREATE TABLE Repositories (Id INT IDENTITY PRIMARY KEY, ConnectionId INT NOT NULL, SourceId NVARCHAR(MAX), Name NVARCHAR(MAX),
  CreatedAt DATETIME NOT NULL DEFAULT GETUTCDATE(), ModifiedAt DATETIME NOT NULL DEFAULT GETUTCDATE())
GO
CREATE TABLE TypeDefinitions (Id INT IDENTITY PRIMARY KEY, ConnectionId INT NOT NULL, RepositoryId NVARCHAR(450), SourceId NVARCHAR(MAX), Name NVARCHAR(MAX),
  ParentTypeId NVARCHAR(MAX), CreatedAt DATETIME NOT NULL DEFAULT GETUTCDATE(), ModifiedAt DATETIME NOT NULL DEFAULT GETUTCDATE())
GO
CREATE TABLE MetadataDefinitions (Id INT IDENTITY PRIMARY KEY, ConnectionId INT NOT NULL, RepositoryId NVARCHAR(450), TypeId NVARCHAR(450), Name NVARCHAR(450),
  DataType NVARCHAR(100), IsMultivalue BIT NOT NULL DEFAULT 0, Description NVARCHAR(MAX),
  CreatedAt DATETIME NOT NULL DEFAULT GETUTCDATE(), ModifiedAt DATETIME NOT NULL DEFAULT GETUTCDATE())
GO
CREATE TABLE JobServices (Id INT IDENTITY PRIMARY KEY, Url NVARCHAR(450), AdminUrl NVARCHAR(450), HeartBeat DATETIME,
  CreatedAt DATETIME NOT NULL DEFAULT GETUTCDATE(), ModifiedAt DATETIME NOT NULL DEFAULT GETUTCDATE())
GO
CREATE TABLE Heartbeat (ServiceId INT NOT NULL PRIMARY KEY, Url NVARCHAR(450), LastHeartbeat DATETIME NOT NULL)
GO
CREATE TABLE DistributedJob (JobId INT NOT NULL PRIMARY KEY)
GO
-- Column order matters: DbDistributedJobService bulk-copies into ItemQueue by ordinal (JobId .. UniqueHash);
-- DbCrawlJobService bulk-copies by name into the columns after them.
CREATE TABLE ItemQueue (JobId INT, IsFolder BIT NOT NULL DEFAULT 0, IsCleanUp BIT NOT NULL DEFAULT 0, ItemId INT IDENTITY PRIMARY KEY, Status NVARCHAR(50),
  Data NVARCHAR(MAX), Depth INT NOT NULL DEFAULT 0, ServiceId INT, UniqueHash VARCHAR(32),
  JobHistoryId INT, DestinationId INT, ContentId INT, IsIncrementalUpdate BIT NOT NULL DEFAULT 0)
GO
CREATE TABLE items (Id INT IDENTITY PRIMARY KEY, dest_id INT NOT NULL, contentid INT, itemid NVARCHAR(MAX) NOT NULL DEFAULT '', itemsubid NVARCHAR(MAX) NOT NULL DEFAULT '',
  folderid NVARCHAR(MAX) NOT NULL DEFAULT '', foldersubid NVARCHAR(MAX) NOT NULL DEFAULT '', status_c NVARCHAR(10), insert_d DATETIME NOT NULL DEFAULT GETUTCDATE(),
  lastupdate_d DATETIME NOT NULL DEFAULT GETUTCDATE(), lastsync_id INT, lastfullsync_id INT, lastEnumerationId INT, batch INT, extension NVARCHAR(MAX),
  itemlastupdate_d DATETIME, isFolder BIT NOT NULL DEFAULT 0, error NVARCHAR(MAX), errorCount INT NOT NULL DEFAULT 0, erroraction NVARCHAR(MAX),
  uniqueHash VARCHAR(32), folderHash VARCHAR(32), groupHash VARCHAR(32), remoteid NVARCHAR(MAX), failedPage NVARCHAR(MAX), folderParent VARCHAR(32),
  deleted BIT NOT NULL DEFAULT 0, isDeleted BIT NOT NULL DEFAULT 0, status CHAR(1), url NVARCHAR(MAX), changeType CHAR(1), processingTime INT,
  NextEnumerationSyncToken NVARCHAR(MAX), NextAdditionalChangesSyncToken NVARCHAR(MAX), ChangeIndicatorHash INT, GroupsHash INT, MembersHash INT,
  customint1 INT NOT NULL DEFAULT 0, lastactiontimespan BIGINT, ModifiedAt DATETIME NOT NULL DEFAULT GETUTCDATE())
GO
CREATE TABLE itemgroups (id INT NOT NULL, group_id INT NOT NULL)
GO
CREATE TABLE PermanentChangeLog (Id INT IDENTITY PRIMARY KEY, contentId INT NOT NULL, itemid NVARCHAR(MAX), itemsubid NVARCHAR(MAX), folderid NVARCHAR(MAX),
  foldersubid NVARCHAR(MAX), uniqueHash VARCHAR(32), error NVARCHAR(MAX), errorCount INT NOT NULL DEFAULT 0, status_c NVARCHAR(10),
  insert_d DATETIME NOT NULL DEFAULT GETUTCDATE(), lastupdate_d DATETIME NOT NULL DEFAULT GETUTCDATE(), itemlastupdate_d DATETIME)
GO
-- Column order matters: CrawlMessages is bulk-copied by ordinal.
CREATE TABLE CrawlMessages (TargetId INT NOT NULL, ContentId INT NOT NULL, CrawlId INT NOT NULL, IsFolderRelated BIT NOT NULL, ItemUniqueHash VARCHAR(32),
  MessageType CHAR(1), MessageHash INT, ParametersHash INT, Source NVARCHAR(MAX), Message NVARCHAR(MAX), Parameters NVARCHAR(MAX))
GO
CREATE TABLE CrawlQueue (Id INT IDENTITY PRIMARY KEY, contentid INT NOT NULL, itemid NVARCHAR(MAX), itemsubid NVARCHAR(MAX), folderid NVARCHAR(MAX), foldersubid NVARCHAR(MAX),
  isFolder BIT NOT NULL DEFAULT 0, isDeleted BIT NOT NULL DEFAULT 0, modifiedDate DATETIME, uniqueHash VARCHAR(32), folderHash VARCHAR(32), syncId INT)
GO
CREATE TABLE CrawlLog (content_id INT NOT NULL, crawl_id INT NOT NULL, folder_id NVARCHAR(MAX), folder_subid NVARCHAR(MAX), changelog NVARCHAR(MAX),
  update_d DATETIME NOT NULL DEFAULT GETUTCDATE())
GO
CREATE TABLE AclGroups (Id INT IDENTITY PRIMARY KEY, ContentId INT NOT NULL, Groups NVARCHAR(MAX), GroupsHash INT, MembersHash INT,
  ModifiedAt DATETIME NOT NULL DEFAULT GETUTCDATE())
GO
CREATE TABLE usergroups (connection_id INT NOT NULL, group_id INT NOT NULL, user_id INT NOT NULL, user_acct NVARCHAR(MAX), grouplevels NVARCHAR(MAX), lastupdate_d DATETIME)
GO
CREATE TABLE groupgroups (connection_id INT NOT NULL, group_id INT NOT NULL, subgroup_id INT NOT NULL, grouplevels NVARCHAR(MAX), lastupdate_d DATETIME)
GO
CREATE TABLE externalusergroups (connection_id INT NOT NULL, group_id INT NOT NULL, user_id INT NOT NULL, user_acct NVARCHAR(MAX))
GO
CREATE TABLE externalgroupgroups (connection_id INT NOT NULL, group_id INT NOT NULL, subgroup_id INT NOT NULL)
GO
CREATE TABLE SIDMapping (id INT IDENTITY PRIMARY KEY, connectionid INT, Name NVARCHAR(450), sid NVARCHAR(450), type NVARCHAR(100), sidtoken NVARCHAR(MAX),
  lastUpdated DATETIME, levels NVARCHAR(MAX))
GO
CREATE TABLE SIDMappingLevels (id INT NOT NULL, connectionid INT NOT NULL, level NVARCHAR(450))
GO
CREATE TABLE Connectors (Id INT IDENTITY PRIMARY KEY, Title NVARCHAR(450) NOT NULL, Enabled BIT NOT NULL DEFAULT 1, Handler NVARCHAR(MAX))
GO
CREATE TABLE ContentTypes (Id INT IDENTITY PRIMARY KEY, Title NVARCHAR(450) NOT NULL, Usage NVARCHAR(MAX), Connector NVARCHAR(MAX))
GO
CREATE TABLE Crawls (Id INT IDENTITY PRIMARY KEY, Title NVARCHAR(MAX), ContentId INT, CrawlNumber INT, LastCrawl DATETIME)
GO
CREATE TABLE Plugins (Id INT IDENTITY PRIMARY KEY, Title NVARCHAR(450), AssemblyName NVARCHAR(MAX), ClassName NVARCHAR(MAX), PluginType NVARCHAR(100), Parameters NVARCHAR(MAX),
  CreatedAt DATETIME NOT NULL DEFAULT GETUTCDATE(), ModifiedAt DATETIME NOT NULL DEFAULT GETUTCDATE())
GO
CREATE TABLE QRTZ_SCHEDULER_STATE (SCHED_NAME NVARCHAR(120) NOT NULL, INSTANCE_NAME NVARCHAR(200) NOT NULL, LAST_CHECKIN_TIME BIGINT NOT NULL, CHECKIN_INTERVAL BIGINT NOT NULL,
  PRIMARY KEY (SCHED_NAME, INSTANCE_NAME))
GO
-- Table types. Column order follows the DataTables the code sends.
CREATE TYPE ItemsTableType AS TABLE (dest_id INT, contentid INT, itemid NVARCHAR(MAX), itemsubid NVARCHAR(MAX), folderid NVARCHAR(MAX), foldersubid NVARCHAR(MAX),
  status_c NVARCHAR(10), lastsync_id INT, extension NVARCHAR(MAX), itemlastupdate_d DATETIME, isFolder BIT, error NVARCHAR(MAX), errorCount INT, uniqueHash VARCHAR(32),
  folderHash VARCHAR(32), groupHash VARCHAR(32), remoteId NVARCHAR(MAX), failedPage NVARCHAR(MAX), folderParent VARCHAR(32), deleted BIT, status CHAR(1), url NVARCHAR(MAX),
  changeType CHAR(1), processingTime INT, lastupdate_d DATETIME, lastfullsync_id INT, NextEnumerationSyncToken NVARCHAR(MAX), NextAdditionalChangesSyncToken NVARCHAR(MAX),
  ChangeIndicatorHash INT, GroupsHash NVARCHAR(50), MembersHash NVARCHAR(50))
GO
CREATE TYPE PermanentChangeLogTableType AS TABLE (contentId INT, uniqueHash VARCHAR(32), itemid NVARCHAR(MAX), itemsubid NVARCHAR(MAX), folderid NVARCHAR(MAX),
  foldersubid NVARCHAR(MAX), error NVARCHAR(MAX), errorCount INT)
GO
CREATE TYPE ItemIdentifierTableType AS TABLE (TargetId INT, ContentId INT, CrawlId INT, UniqueHash VARCHAR(32))
GO
CREATE TYPE UniqueHashesTableType AS TABLE (UniqueHash VARCHAR(32))
GO
CREATE TYPE ExistingTableType AS TABLE (hashVal VARCHAR(32))
GO
CREATE TYPE FolderTableType AS TABLE (folderHash VARCHAR(32))
GO
CREATE TYPE GroupsAnsUsersHashes AS TABLE (GroupsHash INT, MembersHash INT)
GO
CREATE TYPE TemporaryItemsTableType AS TABLE (itemid NVARCHAR(MAX), itemsubid NVARCHAR(MAX), folderid NVARCHAR(MAX), foldersubid NVARCHAR(MAX), itemlastupdate_d DATETIME,
  extension NVARCHAR(MAX), errorCount INT, remoteid NVARCHAR(MAX), isFolder BIT)
GO
CREATE TYPE GroupConnectionTableType AS TABLE (GroupId INT, ConnectionId INT)
GO
CREATE TYPE GroupMemberTableType AS TABLE (ConnectionId INT, ParentIdId INT, Id INT, Deleted BIT)
GO
CREATE TYPE GroupLevelTableType AS TABLE (ConnectionId INT, GroupId INT, Level NVARCHAR(450))
GO
CREATE TYPE AccountTableType AS TABLE (ConnectionId INT, AdAccount NVARCHAR(450))
GO
CREATE TYPE SidTableType AS TABLE (sid NVARCHAR(450))
GO
CREATE TYPE IntTableType AS TABLE (Value INT)
GO
CREATE TYPE UserMappingTableType AS TABLE (ConnectionId INT, Title NVARCHAR(MAX), SourceId NVARCHAR(450), AdAccount NVARCHAR(450), IsActive INT, IsValid INT,
  Alerts NVARCHAR(MAX), AdSid NVARCHAR(MAX), IsUsed BIT)
GO
CREATE TYPE GroupMappingTableType AS TABLE (ConnectionId INT, Title NVARCHAR(MAX), SourceId NVARCHAR(450), AdAccount NVARCHAR(450), Type NVARCHAR(100), IsActive INT,
  Status NVARCHAR(100), Alerts NVARCHAR(MAX), IsSynchronized INT, AdSid NVARCHAR(MAX), TargetDirectoryId NVARCHAR(450), IsUsed INT)
GO
CREATE TYPE MetadataDefinitionTableType AS TABLE (ConnectionId INT, RepositoryId NVARCHAR(450), TypeId NVARCHAR(450), Name NVARCHAR(450), DataType NVARCHAR(100),
  ModifiedAt DATETIME, CreatedAt DATETIME, IsMultivalue BIT, Description NVARCHAR(MAX))
GO
-- Crawl cache: items, permanent change log, enumeration.
CREATE PROCEDURE MergeItems @items ItemsTableType READONLY, @dest_id INT = NULL, @contentId INT = NULL, @isIncremental BIT = NULL
AS
MERGE items AS T
USING @items AS S ON T.dest_id = S.dest_id AND T.contentid = S.contentid AND T.uniqueHash = S.uniqueHash
WHEN MATCHED THEN UPDATE SET itemid = S.itemid, itemsubid = S.itemsubid, folderid = S.folderid, foldersubid = S.foldersubid, status_c = S.status_c,
  lastsync_id = S.lastsync_id, extension = S.extension, itemlastupdate_d = S.itemlastupdate_d, isFolder = S.isFolder, error = S.error, errorCount = ISNULL(S.errorCount, 0),
  folderHash = S.folderHash, groupHash = S.groupHash, remoteid = S.remoteId, failedPage = S.failedPage, folderParent = S.folderParent, deleted = ISNULL(S.deleted, 0),
  status = S.status, url = S.url, changeType = S.changeType, processingTime = S.processingTime, lastupdate_d = ISNULL(S.lastupdate_d, GETUTCDATE()),
  lastfullsync_id = S.lastfullsync_id, NextEnumerationSyncToken = S.NextEnumerationSyncToken, NextAdditionalChangesSyncToken = S.NextAdditionalChangesSyncToken,
  ChangeIndicatorHash = S.ChangeIndicatorHash, GroupsHash = S.GroupsHash, MembersHash = S.MembersHash
WHEN NOT MATCHED THEN INSERT (dest_id, contentid, itemid, itemsubid, folderid, foldersubid, status_c, lastsync_id, extension, itemlastupdate_d, isFolder, error, errorCount,
  uniqueHash, folderHash, groupHash, remoteid, failedPage, folderParent, deleted, status, url, changeType, processingTime, lastupdate_d, lastfullsync_id,
  NextEnumerationSyncToken, NextAdditionalChangesSyncToken, ChangeIndicatorHash, GroupsHash, MembersHash)
  VALUES (S.dest_id, S.contentid, ISNULL(S.itemid, ''), ISNULL(S.itemsubid, ''), ISNULL(S.folderid, ''), ISNULL(S.foldersubid, ''), S.status_c, S.lastsync_id, S.extension,
  S.itemlastupdate_d, ISNULL(S.isFolder, 0), S.error, ISNULL(S.errorCount, 0), S.uniqueHash, S.folderHash, S.groupHash, S.remoteId, S.failedPage, S.folderParent,
  ISNULL(S.deleted, 0), S.status, S.url, S.changeType, S.processingTime, ISNULL(S.lastupdate_d, GETUTCDATE()), S.lastfullsync_id, S.NextEnumerationSyncToken,
  S.NextAdditionalChangesSyncToken, S.ChangeIndicatorHash, S.GroupsHash, S.MembersHash);
GO
CREATE PROCEDURE MergePermanentChangeLog @permanentChangeLog PermanentChangeLogTableType READONLY
AS
MERGE PermanentChangeLog AS T
USING @permanentChangeLog AS S ON T.contentId = S.contentId AND T.uniqueHash = S.uniqueHash
WHEN MATCHED THEN UPDATE SET error = S.error, errorCount = ISNULL(S.errorCount, 0), lastupdate_d = GETUTCDATE()
WHEN NOT MATCHED THEN INSERT (contentId, uniqueHash, itemid, itemsubid, folderid, foldersubid, error, errorCount, status_c, itemlastupdate_d)
  VALUES (S.contentId, S.uniqueHash, S.itemid, S.itemsubid, S.folderid, S.foldersubid, S.error, ISNULL(S.errorCount, 0), '', GETUTCDATE());
GO
CREATE PROCEDURE CheckExistingItems @Sample ExistingTableType READONLY, @destId INT, @contentId INT
AS
SELECT i.uniqueHash, i.remoteId, i.failedPage, i.itemlastupdate_d, i.lastfullsync_id, i.NextEnumerationSyncToken, i.NextAdditionalChangesSyncToken
FROM items i INNER JOIN @Sample s ON i.uniqueHash = s.hashVal
WHERE i.dest_id = @destId AND i.contentid = @contentId AND i.deleted = 0
GO
CREATE PROCEDURE UpdateEnumeratedItems @enumeratedItems ExistingTableType READONLY, @destId INT, @contentId INT, @enumerationId INT
AS
UPDATE i SET lastEnumerationId = @enumerationId
FROM items i INNER JOIN @enumeratedItems e ON i.uniqueHash = e.hashVal
WHERE i.dest_id = @destId AND i.contentid = @contentId;
SELECT i.uniqueHash, i.ChangeIndicatorHash, i.failedPage, i.deleted
FROM items i INNER JOIN @enumeratedItems e ON i.uniqueHash = e.hashVal
WHERE i.dest_id = @destId AND i.contentid = @contentId
GO
CREATE PROCEDURE GetItemsByFolders @folderItems FolderTableType READONLY, @destId INT, @contentId INT
AS
SELECT i.itemid, i.itemsubid, i.folderid, i.foldersubid, i.isFolder, i.uniqueHash, i.folderHash
FROM items i INNER JOIN @folderItems f ON i.folderHash = f.folderHash
WHERE i.dest_id = @destId AND i.contentid = @contentId AND i.deleted = 0
GO
-- Inserts the rows into the global temporary table the caller created (a name such as tempdb.dbo.##x).
CREATE PROCEDURE InsertIntoTempTable @table TemporaryItemsTableType READONLY, @TableName NVARCHAR(256)
AS
DECLARE @sql NVARCHAR(MAX) = N'INSERT INTO ' + QUOTENAME(PARSENAME(@TableName, 1))
  + N' (itemid, itemsubid, folderid, foldersubid, itemlastupdate_d, extension, errorCount, remoteid, isFolder) SELECT itemid, itemsubid, folderid, foldersubid, itemlastupdate_d, extension, errorCount, remoteid, isFolder FROM @table';
EXEC sp_executesql @sql, N'@table TemporaryItemsTableType READONLY', @table = @table
GO
-- Security: group membership (GroupUser, GroupGroup), group levels, mappings.
CREATE PROCEDURE RetrieveGroupUsers @connectionId INT, @skip INT, @rowLimit INT, @groupId INT = NULL, @groupSourceId NVARCHAR(450) = NULL, @groupAdAccount NVARCHAR(450) = NULL
AS
SELECT gu.ConnectionId, gu.ParentId, gu.Id, u.SourceId, u.AdAccount, u.AdSid, g.SourceId AS GroupSourceId, g.AdSid AS GroupAdSid, g.AdAccount AS GroupAdAccount, gu.ModifiedAt
FROM GroupUser gu
LEFT JOIN UserMappings u ON u.Id = gu.Id
LEFT JOIN GroupMappings g ON g.Id = gu.ParentId
WHERE gu.ConnectionId = @connectionId AND (@groupId IS NULL OR gu.ParentId = @groupId)
  AND (@groupSourceId IS NULL OR g.SourceId = @groupSourceId) AND (@groupAdAccount IS NULL OR g.AdAccount = @groupAdAccount)
ORDER BY gu.ParentId, gu.Id OFFSET @skip ROWS FETCH NEXT @rowLimit ROWS ONLY
GO
CREATE PROCEDURE RetrieveGroupUsersById @connectionId INT, @groupId INT, @skip INT, @rowLimit INT
AS
EXEC RetrieveGroupUsers @connectionId = @connectionId, @skip = @skip, @rowLimit = @rowLimit, @groupId = @groupId
GO
CREATE PROCEDURE RetrieveGroupUsersBySourceId @connectionId INT, @groupSourceId NVARCHAR(450), @skip INT, @rowLimit INT
AS
EXEC RetrieveGroupUsers @connectionId = @connectionId, @skip = @skip, @rowLimit = @rowLimit, @groupSourceId = @groupSourceId
GO
CREATE PROCEDURE RetrieveGroupUsersByAdAccount @connectionId INT, @groupAdAccount NVARCHAR(450), @skip INT, @rowLimit INT
AS
EXEC RetrieveGroupUsers @connectionId = @connectionId, @skip = @skip, @rowLimit = @rowLimit, @groupAdAccount = @groupAdAccount
GO
CREATE PROCEDURE RetrieveGroupGroups @connectionId INT, @skip INT, @rowLimit INT, @groupId INT = NULL, @groupSourceId NVARCHAR(450) = NULL, @groupAdAccount NVARCHAR(450) = NULL
AS
SELECT gg.ConnectionId, gg.ParentId, gg.Id, m.SourceId, m.AdAccount, m.AdSid, g.SourceId AS GroupSourceId, g.AdSid AS GroupAdSid, g.AdAccount AS GroupAdAccount, gg.ModifiedAt
FROM GroupGroup gg
LEFT JOIN GroupMappings m ON m.Id = gg.Id
LEFT JOIN GroupMappings g ON g.Id = gg.ParentId
WHERE gg.ConnectionId = @connectionId AND (@groupId IS NULL OR gg.ParentId = @groupId)
  AND (@groupSourceId IS NULL OR g.SourceId = @groupSourceId) AND (@groupAdAccount IS NULL OR g.AdAccount = @groupAdAccount)
ORDER BY gg.ParentId, gg.Id OFFSET @skip ROWS FETCH NEXT @rowLimit ROWS ONLY
GO
CREATE PROCEDURE RetrieveGroupGroupsById @connectionId INT, @groupId INT, @skip INT, @rowLimit INT
AS
EXEC RetrieveGroupGroups @connectionId = @connectionId, @skip = @skip, @rowLimit = @rowLimit, @groupId = @groupId
GO
CREATE PROCEDURE RetrieveGroupGroupsBySourceId @connectionId INT, @groupSourceId NVARCHAR(450), @skip INT, @rowLimit INT
AS
EXEC RetrieveGroupGroups @connectionId = @connectionId, @skip = @skip, @rowLimit = @rowLimit, @groupSourceId = @groupSourceId
GO
CREATE PROCEDURE RetrieveGroupGroupsByAdAccount @connectionId INT, @groupAdAccount NVARCHAR(450), @skip INT, @rowLimit INT
AS
EXEC RetrieveGroupGroups @connectionId = @connectionId, @skip = @skip, @rowLimit = @rowLimit, @groupAdAccount = @groupAdAccount
GO
-- The merge procedures get the members of some parent groups: members of those parents not in the list are removed.
CREATE PROCEDURE MergeGroupUsers @groupUserItems GroupMemberTableType READONLY
AS
DELETE gu FROM GroupUser gu
WHERE EXISTS (SELECT 1 FROM @groupUserItems s WHERE s.ConnectionId = gu.ConnectionId AND s.ParentIdId = gu.ParentId)
  AND NOT EXISTS (SELECT 1 FROM @groupUserItems s WHERE s.ConnectionId = gu.ConnectionId AND s.ParentIdId = gu.ParentId AND s.Id = gu.Id AND s.Deleted = 0);
INSERT INTO GroupUser (ConnectionId, ParentId, Id)
SELECT DISTINCT s.ConnectionId, s.ParentIdId, s.Id FROM @groupUserItems s
WHERE s.Deleted = 0 AND NOT EXISTS (SELECT 1 FROM GroupUser gu WHERE gu.ConnectionId = s.ConnectionId AND gu.ParentId = s.ParentIdId AND gu.Id = s.Id)
GO
CREATE PROCEDURE InsertGroupUsers @groupUserItems GroupMemberTableType READONLY
AS
INSERT INTO GroupUser (ConnectionId, ParentId, Id) SELECT ConnectionId, ParentIdId, Id FROM @groupUserItems WHERE Deleted = 0
GO
CREATE PROCEDURE PurgeGroupUsers @connectionId INT, @rowLimit INT
AS
DELETE TOP (@rowLimit) FROM GroupUser WHERE ConnectionId = @connectionId
GO
CREATE PROCEDURE MergeGroupGroups @groupGroupItems GroupMemberTableType READONLY
AS
DELETE gg FROM GroupGroup gg
WHERE EXISTS (SELECT 1 FROM @groupGroupItems s WHERE s.ConnectionId = gg.ConnectionId AND s.ParentIdId = gg.ParentId)
  AND NOT EXISTS (SELECT 1 FROM @groupGroupItems s WHERE s.ConnectionId = gg.ConnectionId AND s.ParentIdId = gg.ParentId AND s.Id = gg.Id AND s.Deleted = 0);
INSERT INTO GroupGroup (ConnectionId, ParentId, Id)
SELECT DISTINCT s.ConnectionId, s.ParentIdId, s.Id FROM @groupGroupItems s
WHERE s.Deleted = 0 AND NOT EXISTS (SELECT 1 FROM GroupGroup gg WHERE gg.ConnectionId = s.ConnectionId AND gg.ParentId = s.ParentIdId AND gg.Id = s.Id)
GO
CREATE PROCEDURE InsertGroupGroups @groupGroupItems GroupMemberTableType READONLY
AS
INSERT INTO GroupGroup (ConnectionId, ParentId, Id) SELECT ConnectionId, ParentIdId, Id FROM @groupGroupItems WHERE Deleted = 0
GO
CREATE PROCEDURE PurgeGroupGroups @connectionId INT, @rowLimit INT
AS
DELETE TOP (@rowLimit) FROM GroupGroup WHERE ConnectionId = @connectionId
GO
CREATE PROCEDURE RetrieveGroupLevelsBySourceId @connectionId INT, @sourceId NVARCHAR(450), @skip INT, @rowLimit INT
AS
SELECT gl.ConnectionId, gl.GroupId, gl.Level, g.SourceId AS GroupSourceId, gl.ModifiedAt
FROM GroupLevel gl INNER JOIN GroupMappings g ON g.Id = gl.GroupId
WHERE gl.ConnectionId = @connectionId AND g.SourceId = @sourceId
ORDER BY gl.GroupId, gl.Level OFFSET @skip ROWS FETCH NEXT @rowLimit ROWS ONLY
GO
CREATE PROCEDURE MergeGroupLevels @groupLevelItems GroupLevelTableType READONLY
AS
MERGE GroupLevel AS T
USING (SELECT DISTINCT ConnectionId, GroupId, Level FROM @groupLevelItems) AS S ON T.ConnectionId = S.ConnectionId AND T.GroupId = S.GroupId AND T.Level = S.Level
WHEN MATCHED THEN UPDATE SET ModifiedAt = GETUTCDATE()
WHEN NOT MATCHED THEN INSERT (ConnectionId, GroupId, Level) VALUES (S.ConnectionId, S.GroupId, S.Level);
GO
CREATE PROCEDURE PurgeGroupLevels @connectionId INT, @rowLimit INT
AS
DELETE TOP (@rowLimit) FROM GroupLevel WHERE ConnectionId = @connectionId
GO
-- Groups of the given users and static groups, with their levels.
CREATE PROCEDURE RetrieveGroupsForUsers @users AccountTableType READONLY, @groups AccountTableType READONLY
AS
SELECT gu.ConnectionId, gu.ParentId AS GroupId, gl.Level AS GroupLevels
FROM @users s
INNER JOIN UserMappings u ON u.ConnectionId = s.ConnectionId AND u.AdAccount = s.AdAccount
INNER JOIN GroupUser gu ON gu.ConnectionId = u.ConnectionId AND gu.Id = u.Id
LEFT JOIN GroupLevel gl ON gl.ConnectionId = gu.ConnectionId AND gl.GroupId = gu.ParentId
UNION
SELECT g.ConnectionId, g.Id AS GroupId, gl.Level AS GroupLevels
FROM @groups s
INNER JOIN GroupMappings g ON g.ConnectionId = s.ConnectionId AND g.AdAccount = s.AdAccount
LEFT JOIN GroupLevel gl ON gl.ConnectionId = g.ConnectionId AND gl.GroupId = g.Id
GO
-- Parent groups, at any depth, of the given groups.
CREATE PROCEDURE GetGroupHierarchy @GroupConnectionIds GroupConnectionTableType READONLY
AS
WITH Parents (ConnectionId, GroupId) AS (
  SELECT gg.ConnectionId, gg.ParentId FROM GroupGroup gg INNER JOIN @GroupConnectionIds s ON gg.ConnectionId = s.ConnectionId AND gg.Id = s.GroupId
  UNION ALL
  SELECT gg.ConnectionId, gg.ParentId FROM GroupGroup gg INNER JOIN Parents p ON gg.ConnectionId = p.ConnectionId AND gg.Id = p.GroupId)
SELECT DISTINCT p.ConnectionId, p.GroupId, gl.Level AS GroupLevels
FROM Parents p LEFT JOIN GroupLevel gl ON gl.ConnectionId = p.ConnectionId AND gl.GroupId = p.GroupId
GO
-- Static groups whose target directory id is given; with no connection ids, of every connection.
CREATE PROCEDURE RetrieveStaticGroupsByTargetDirectory @applyUsage BIT, @targetIds SidTableType READONLY, @connectionIds IntTableType READONLY
AS
SELECT g.ConnectionId, g.Id AS GroupId, gl.Level AS GroupLevels
FROM GroupMappings g
INNER JOIN @targetIds t ON g.TargetDirectoryId = t.sid
LEFT JOIN GroupLevel gl ON gl.ConnectionId = g.ConnectionId AND gl.GroupId = g.Id
WHERE g.IsActive = 1 AND (@applyUsage = 0 OR g.IsUsed = 1)
  AND (NOT EXISTS (SELECT 1 FROM @connectionIds) OR g.ConnectionId IN (SELECT Value FROM @connectionIds))
GO
CREATE PROCEDURE MergeGroupMappings @groupMappings GroupMappingTableType READONLY
AS
MERGE GroupMappings AS T
USING @groupMappings AS S ON T.ConnectionId = S.ConnectionId AND T.SourceId = S.SourceId
WHEN MATCHED THEN UPDATE SET Title = S.Title, AdAccount = S.AdAccount, Type = S.Type, IsActive = S.IsActive, Status = S.Status, Alerts = S.Alerts,
  IsSynchronized = S.IsSynchronized, AdSid = S.AdSid, TargetDirectoryId = S.TargetDirectoryId, IsUsed = S.IsUsed, ModifiedAt = GETUTCDATE()
WHEN NOT MATCHED THEN INSERT (ConnectionId, Title, SourceId, AdAccount, Type, IsActive, Status, Alerts, IsSynchronized, AdSid, TargetDirectoryId, IsUsed)
  VALUES (S.ConnectionId, S.Title, S.SourceId, S.AdAccount, S.Type, S.IsActive, S.Status, S.Alerts, S.IsSynchronized, S.AdSid, S.TargetDirectoryId, S.IsUsed);
GO
CREATE PROCEDURE InsertGroupMappings @groupMappings GroupMappingTableType READONLY
AS
INSERT INTO GroupMappings (ConnectionId, Title, SourceId, AdAccount, Type, IsActive, Status, Alerts, IsSynchronized, AdSid, TargetDirectoryId, IsUsed)
SELECT ConnectionId, Title, SourceId, AdAccount, Type, IsActive, Status, Alerts, IsSynchronized, AdSid, TargetDirectoryId, IsUsed FROM @groupMappings
GO
CREATE PROCEDURE MergeUserMappings @userMappings UserMappingTableType READONLY
AS
MERGE UserMappings AS T
USING @userMappings AS S ON T.ConnectionId = S.ConnectionId AND T.SourceId = S.SourceId
WHEN MATCHED THEN UPDATE SET Title = S.Title, AdAccount = S.AdAccount, IsActive = S.IsActive, IsValid = S.IsValid, Alerts = S.Alerts, AdSid = S.AdSid,
  IsUsed = S.IsUsed, ModifiedAt = GETUTCDATE()
WHEN NOT MATCHED THEN INSERT (ConnectionId, Title, SourceId, AdAccount, IsActive, IsValid, Alerts, AdSid, IsUsed)
  VALUES (S.ConnectionId, S.Title, S.SourceId, S.AdAccount, S.IsActive, S.IsValid, S.Alerts, S.AdSid, S.IsUsed);
GO
CREATE PROCEDURE InsertUserMappings @userMappings UserMappingTableType READONLY
AS
INSERT INTO UserMappings (ConnectionId, Title, SourceId, AdAccount, IsActive, IsValid, Alerts, AdSid, IsUsed)
SELECT ConnectionId, Title, SourceId, AdAccount, IsActive, IsValid, Alerts, AdSid, IsUsed FROM @userMappings
GO
CREATE PROCEDURE MergeMetadataDefinition @items MetadataDefinitionTableType READONLY
AS
MERGE MetadataDefinitions AS T
USING @items AS S ON T.ConnectionId = S.ConnectionId AND T.RepositoryId = S.RepositoryId AND T.TypeId = S.TypeId AND T.Name = S.Name
WHEN MATCHED THEN UPDATE SET DataType = S.DataType, IsMultivalue = S.IsMultivalue, Description = S.Description, ModifiedAt = ISNULL(S.ModifiedAt, GETUTCDATE())
WHEN NOT MATCHED THEN INSERT (ConnectionId, RepositoryId, TypeId, Name, DataType, IsMultivalue, Description, CreatedAt, ModifiedAt)
  VALUES (S.ConnectionId, S.RepositoryId, S.TypeId, S.Name, S.DataType, S.IsMultivalue, S.Description, ISNULL(S.CreatedAt, GETUTCDATE()), ISNULL(S.ModifiedAt, GETUTCDATE()));
GO
-- Copies for cloned connections and content sources.
CREATE PROCEDURE CopyGroupMappingsToClonedConnection @originalId INT, @clonedId INT
AS
INSERT INTO GroupMappings (Title, ConnectionId, SourceId, AdAccount, AdSid, IsActive, Status, Type, IsSynchronized, Alerts, TargetDirectoryId, IsManuallyDefined, IsUsed)
SELECT Title, @clonedId, SourceId, AdAccount, AdSid, IsActive, Status, Type, IsSynchronized, Alerts, TargetDirectoryId, IsManuallyDefined, IsUsed
FROM GroupMappings WHERE ConnectionId = @originalId
GO
CREATE PROCEDURE CopyUserMappingsToClonedConnection @originalId INT, @clonedId INT
AS
INSERT INTO UserMappings (Title, ConnectionId, SourceId, AdAccount, AdSid, IsActive, IsValid, Alerts, IsManuallyDefined, IsUsed)
SELECT Title, @clonedId, SourceId, AdAccount, AdSid, IsActive, IsValid, Alerts, IsManuallyDefined, IsUsed
FROM UserMappings WHERE ConnectionId = @originalId
GO
CREATE PROCEDURE CopyDatastoresToClonedConnection @originalId INT, @clonedId INT
AS
INSERT INTO Datastores (Title, ConnectionId, SourceId, Url, Description, ContentOwner, ContentOwnerSid, IsActive, IsValid, SynchronizedAt, Alerts)
SELECT Title, @clonedId, SourceId, Url, Description, ContentOwner, ContentOwnerSid, IsActive, IsValid, SynchronizedAt, Alerts
FROM Datastores WHERE ConnectionId = @originalId
GO
CREATE PROCEDURE CopyMetadataToClonedContentSource @originalId INT, @clonedId INT
AS
INSERT INTO MetadataProperties (Title, Type, TypeSpecificData, ContentSourceId, DatasetId, PropertyType, ValueType, IsManuallyCreated, Value,
  TargetSystemMetadataPropertyIds, Description, MetadataSettings, TargetSpecificParameters, ComputedColumn)
SELECT Title, Type, TypeSpecificData, @clonedId, DatasetId, PropertyType, ValueType, IsManuallyCreated, Value,
  TargetSystemMetadataPropertyIds, Description, MetadataSettings, TargetSpecificParameters, ComputedColumn
FROM MetadataProperties WHERE ContentSourceId = @originalId
GO
