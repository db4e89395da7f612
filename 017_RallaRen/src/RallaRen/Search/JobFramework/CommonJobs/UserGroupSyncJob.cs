using System;
using System.Collections.Generic;
using System.Linq;
using DorbeRex.Search.Common;
using DorbeRex.Search.Common.Security;
using DorbeRex.Search.DataAccess;
using DorbeRex.Search.DataAccess.DbImpl.Mappers;
using DorbeRex.Search.Logging;
using DorbeRex.Toolkit.Common.Crawl;
using DorbeRex.Search.Service.Interfaces.V4;

namespace RallaRen.Search.JobFramework.CommonJobs
{
    /// <summary>
    /// The "Security Sync" job: reads the users and groups of the connection that owns this job
    /// from its crawl source, page by page, and merges them and the group memberships into the
    /// connection's security map.
    /// </summary>
    public class UserGroupSyncJob : Job
    {
        private static readonly ILogger _logger = LogManager.GetLogger(typeof(UserGroupSyncJob));

        public UserGroupSyncJob(IDalServiceFactory dalServiceFactory) : base(dalServiceFactory, true)
        {
            CrawlSourceFactory = new CrawlSourceFactory();
        }

        public ICrawlSourceFactory CrawlSourceFactory { get; set; }

        public override void Execute()
        {
            var ct = _cancellationTokenSource.Token;
            // The connection is taken from the job's parent item id, as in UserGroupPurgeJob.
            var connection = ((IDalService<ConnectionItem>)_dalServiceFactory.GetConnectionService()).Get(JobData.StartOptions.ParentItemId.Value);
            var source = (iCrawlSource)CrawlSourceFactory.Create(connection);
            source.DalFactory = _dalServiceFactory;

            string reason;
            if (!source.ValidateTaskPrerequisites(typeof(UserGroupSyncJob), connection, out reason))
            {
                _logger.Error("Security sync terminated. Reason: " + reason);
                throw new Exception("Security sync terminated. Reason: " + reason);
            }

            var statistics = new SecuritySyncStatistics();
            var stopwatch = statistics.MultiStopwatch;
            var securityMap = new SecurityMap(_dalServiceFactory, connection);
            stopwatch.StartMeasuring("Security Sync");
            securityMap.LoadMapData(SECURITY_MAP_USAGE.SECURITY_SYNC);
            securityMap.SecuritySyncStarted();

            var groupIds = new List<string>();
            if (source.IsUserLoadEnabled)
            {
                stopwatch.StartMeasuring("Users");
                // An empty map means the first full load, which the mapper inserts without merging.
                var initial = securityMap.Users.IsEmpty;
                var changed = new List<UserMappingItem>();
                foreach (var sii in ReadPages(token => source.GetUsers(token, ct)))
                {
                    UserMappingItem user;
                    if (!securityMap.Users.TryGetValue(sii.UniqueId, out user))
                    {
                        user = securityMap.CreateNewUser();
                        user.SourceId = sii.UniqueId;
                        user.ConnectionId = connection.Id;
                        securityMap.Users[sii.UniqueId] = user;
                        statistics.UsersAdded++;
                        user.IsModified = true;
                    }
                    else if (user.Title != sii.Name || user.AdAccount != sii.ActiveDirectoryId || user.IsActive != sii.Active)
                    {
                        statistics.UsersChanged++;
                        user.IsModified = true;
                    }
                    user.Title = sii.Name;
                    user.AdAccount = sii.ActiveDirectoryId;
                    user.IsActive = sii.Active;
                    user.SecuritySyncProcessed = true;
                    if (user.IsModified)
                        changed.Add(user);
                }
                securityMap.UpdateUsers(changed, initial);
                stopwatch.StopMeasuring();
            }

            if (source.IsGroupLoadEnabled)
            {
                stopwatch.StartMeasuring("Groups");
                var initial = securityMap.Groups.IsEmpty;
                var changed = new List<GroupMappingItem>();
                foreach (var sii in ReadPages(token => source.GetGroups(token, ct)))
                {
                    GroupMappingItem group;
                    if (!securityMap.Groups.TryGetValue(sii.UniqueId, out group))
                    {
                        group = securityMap.CreateNewGroup();
                        group.SourceId = sii.UniqueId;
                        group.ConnectionId = connection.Id;
                        securityMap.Groups[sii.UniqueId] = group;
                        statistics.GroupsAdded++;
                        group.IsModified = true;
                    }
                    else if (group.Title != sii.Name || group.AdAccount != sii.ActiveDirectoryId || group.IsActive != sii.Active)
                    {
                        statistics.GroupsChanged++;
                        group.IsModified = true;
                    }
                    group.Title = sii.Name;
                    group.AdAccount = sii.ActiveDirectoryId;
                    group.IsActive = sii.Active;
                    group.SecuritySyncProcessed = true;
                    groupIds.Add(sii.UniqueId);
                    if (group.IsModified)
                        changed.Add(group);
                }
                securityMap.UpdateGroups(changed, initial);
                stopwatch.StopMeasuring();

                // Memberships come after users and groups are stored, so that both ends carry
                // their database ids; members the map does not know are left out.
                stopwatch.StartMeasuring("Memberships");
                var groupUsers = new List<IGroupMember>();
                var groupGroups = new List<IGroupMember>();
                foreach (var groupId in groupIds)
                {
                    var group = securityMap.Groups[groupId];
                    foreach (var userId in source.GetGroupsUsers(groupId, ct))
                    {
                        UserMappingItem user;
                        if (securityMap.Users.TryGetValue(userId, out user))
                            groupUsers.Add(new GroupUser { ConnectionId = connection.Id, ParentId = group.Id, GroupSourceId = group.SourceId, GroupAdAccount = group.AdAccount, GroupAdSid = group.ADSid, Id = user.Id, SourceId = user.SourceId, AdAccount = user.AdAccount, AdSid = user.AdSid });
                    }
                    foreach (var childId in source.GetGroupsGroups(groupId, ct))
                    {
                        GroupMappingItem child;
                        if (securityMap.Groups.TryGetValue(childId, out child))
                            groupGroups.Add(new GroupGroup { ConnectionId = connection.Id, ParentId = group.Id, GroupSourceId = group.SourceId, GroupAdAccount = group.AdAccount, GroupAdSid = group.ADSid, Id = child.Id, SourceId = child.SourceId, AdAccount = child.AdAccount, AdSid = child.ADSid });
                    }
                }
                securityMap.UpdateGroupUsers(groupUsers);
                securityMap.UpdateGroupGroups(groupGroups);
                stopwatch.StopMeasuring();
            }

            securityMap.SecuritySyncCompleted();
            source.PostSecuritySync();
            stopwatch.StopMeasuring();
            _logger.Info(statistics.ToString());
            StatusMessage = statistics.Overview;
        }

        /// <summary>
        /// Follows NextSyncToken while MoreExists is set; a page with an error stops the job.
        /// </summary>
        private static IEnumerable<DorbeRex.Search.Service.Interfaces.V4.SystemIdentityInfo> ReadPages(Func<SyncToken, SystemIdentityInfoPageReturn> getPage)
        {
            var token = SyncToken.Empty;
            SystemIdentityInfoPageReturn page;
            do
            {
                page = getPage(token);
                if (page.HasError)
                    throw new ApplicationException("Security sync failed: " + page.ErrorDetails.ErrorMessage);
                foreach (var item in page.Items)
                    yield return item;
                token = page.NextSyncToken;
            } while (page.MoreExists);
        }
    }
}
