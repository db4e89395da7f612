-- Default rows of a new database; DatabaseManager runs this file as one batch after the schema.
-- With no DBScript<n> upgrade resources DatabaseManager takes version 100 as the current one.
INSERT INTO Version (VersionMajor, VersionMinor) VALUES (100, 0);
-- Ids as the code names them: Quick Mode (027 QuickModeJob) runs 2, 4 and 5, and 023 QuickModeController starts 13.
SET IDENTITY_INSERT JobDefinitions ON;
INSERT INTO JobDefinitions (Id, Title, Type, Handler, Description, AllowSchedule, Recoverable, Pausable) VALUES
(1, 'Log Purge', 'Application', 'RallaRen.Search.JobFramework.CommonJobs.LogPurgeJob,RallaRen.Search.JobFramework', 'Deletes old log, job history and report rows.', 1, 0, 0),
(2, 'Security Sync', 'Connection', 'RallaRen.Search.JobFramework.CommonJobs.UserGroupSyncJob,RallaRen.Search.JobFramework', 'Loads the users, groups and group memberships of a connection into its security map.', 1, 0, 0),
(3, 'Security Purge', 'Connection', 'RallaRen.Search.JobFramework.CommonJobs.UserGroupPurgeJob,RallaRen.Search.JobFramework', 'Deletes the users and groups of a connection.', 1, 0, 0),
(4, 'Datastores Load', 'Connection', 'DorbeRex.Search.Service.MailboxLoadJob,DorbeRex.Search.Service', 'Loads the datastores of a connection.', 1, 0, 0),
(5, 'Datastore Types Load', 'Connection', 'DorbeRex.Search.Service.TypeLoadJob,DorbeRex.Search.Service', 'Loads the repositories, types and metadata definitions of a connection.', 1, 0, 0),
(6, 'Target Full Update', 'ContentSource', 'RallaRen.Search.JobFramework.DistributedJobs.DistributedDestinationFullUpdateJob,RallaRen.Search.JobFramework', 'Crawls all items of a content source into its target.', 1, 1, 1),
(7, 'Target Incremental Update', 'ContentSource', 'RallaRen.Search.JobFramework.DistributedJobs.DistributedDestinationIncrementalUpdateJob,RallaRen.Search.JobFramework', 'Crawls the changed items of a content source into its target.', 1, 1, 1),
(8, 'Target Content Reset', 'ContentSource', 'RallaRen.Search.JobFramework.CommonJobs.TargetContentResetJob,RallaRen.Search.JobFramework', 'Deletes the items of a content source from its target and its crawl cache.', 1, 0, 0),
(9, 'Content Crawl', 'ContentSource', 'RallaRen.Search.JobFramework.CrawlJobs.CrawlJob,RallaRen.Search.JobFramework', 'Crawls all items of a content source into its target through the crawl service.', 1, 1, 1),
(13, 'Quick Mode', 'Connection', 'RallaRen.Wizard.QuickModeJob,RallaRen.Wizard', 'Runs the sync jobs a connection supports, then activates its datastores and generates the metadata of its content source.', 0, 0, 0);
SET IDENTITY_INSERT JobDefinitions OFF;
