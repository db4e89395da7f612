/*
 * Maps source-system user and group ids to directory accounts for one security map id, and
 * resolves an id into a SecurityDefinition with a status and the identities it stands for. The
 * user, group, membership and level dictionaries are not stored here: each property asks the
 * ISecurityMapper for them by usage and map id, and SOURCE is used until LoadMapData sets another
 * usage. A lookup that misses asks the mapper to load that one id. Ids starting with "S-" are also
 * checked in the target directory, which can add, replace or invalidate entries. Changes are
 * flagged with IsModified or IsNew and written back through UpdateSecurityDataChanges, which
 * clears the flags after the mapper saves them.
 */
using DorbeRex.Search.Logging;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using RallaRen.Search.Security;
using RallaRen.Search.Security.Interfaces;
using DorbeRex.Search.DataAccess;
using IGroup = RallaRen.Search.Security.Interfaces.IGroup;
using IUser = RallaRen.Search.Security.Interfaces.IUser;
using DorbeRex.Search.DataAccess.DbImpl.Mappers;

namespace DorbeRex.Search.Common.Security
{
    public class SecurityMap : ISecurityMap
    {
        #region Private
        private static ILogger _logger = LogManager.GetLogger(typeof (SecurityMap));

        private ITargetDirectoryReader _targetDirectory;
        private ISecurityMapper _securityMapper;
        private int _securityMapId;
        private SECURITY_MAP_USAGE _securityMapUsage = SECURITY_MAP_USAGE.SOURCE;
        /// <summary>
        /// These lockers are static, so they are shared by every SecurityMap instance, and work on
        /// different maps waits on the same locks.
        /// </summary>
        private static object _targetUserLocker = new object();
        private static object _targetGroupLocker = new object();
        private static object _updateLocker = new object();
        private static object _userLocker = new object();
        private static object _groupLocker = new object();
        private static object _groupUserLocker = new object();
        private static object _groupGroupLocker = new object();

#endregion

        public SecurityMap(IDalServiceFactory dalFactory, ConnectionItem connectionItem)
        {
            this.DalFactory = dalFactory;
            // For example, MasterSecurityConnectionId 7 with Id 12 gives map id 7, while a master
            // id of 0 gives 12. Connections with the same master therefore pass the same map id to
            // the mapper.
            _securityMapId = (connectionItem.MasterSecurityConnectionId > 0) ? connectionItem.MasterSecurityConnectionId : connectionItem.Id;
            _securityMapper = dalFactory.GetSecurityMapper();
            _securityMapper.DalFactory = dalFactory;
        }

        public IDalServiceFactory DalFactory { get; set; }
        public ITargetDirectoryReader TargetDirectory
        {
            get
            {
                // Built lazily from the connection whose id is the map id, which can be the master
                // connection rather than the one given to the constructor. Assigning the property
                // supplies a reader directly and skips this.
                if (_targetDirectory == null)
                {
                    if (DalFactory == null)
                    {
                        throw new NullReferenceException("DalFactory parameter is null");
                    }

                    var connectionItem = DalFactory.GetConnectionService().Get(_securityMapId);
                    _targetDirectory = TargetDirectoryFactory.Create(DalFactory, connectionItem);
                }
                return _targetDirectory;
            }
            set { _targetDirectory = value; }
        }

        #region Load methods

        public void SecuritySyncStarted()
        {
            _logger.Info(String.Format("[{0}]Started. Security Map Id: {1}", "SecuritySyncStarted", _securityMapId));

            // Clears SecuritySyncProcessed on every user and group the mapper holds for this map,
            // so a sync pass starts with none marked.
            Users.Values.ForEach(t => t.SecuritySyncProcessed = false);
            Groups.Values.ForEach(t => t.SecuritySyncProcessed = false);
            _logger.Info("[SecuritySyncStarted]Ended");
        }

        public void SecuritySyncCompleted()
        {
            _logger.Info(String.Format("[{0}]Started. Security Map Id: {1}", "SecuritySyncCompleted", _securityMapId));

            // Does the same reset as at sync start, then has the mapper flush its cache for this
            // map id.
            Users.Values.ForEach(t => t.SecuritySyncProcessed = false);
            Groups.Values.ForEach(t => t.SecuritySyncProcessed = false);

            _securityMapper.FlushCache(_securityMapId);

            _logger.Info("[SecuritySyncCompleted]Ended");
        }

        public void FlushCache()
        {
            _logger.Info(String.Format("[{0}]Started. Security Map Id: {1}", "SecuritySyncCompleted", _securityMapId));
            _securityMapper.FlushCache(_securityMapId);
            _logger.Info("[SecuritySyncCompleted]Ended");
        }

        void LoadUserData(string sourceId)
        {
            _logger.Debug(String.Format("[{0}]Started. Security Map Id: {1} SourceId: {2}", "LoadUserData", _securityMapId, sourceId));

            _securityMapper.LoadUserData(_securityMapUsage, _securityMapId, sourceId);

            _logger.Debug(String.Format("[{0}]Completed. Security Map Id: {1} SourceId: {2}", "LoadUserData", _securityMapId, sourceId));
        }

        void LoadGroupData(string sourceId)
        {
            _logger.Debug(String.Format("[{0}]Started. Security Map Id: {1} SourceId: {2}", "LoadGroupData", _securityMapId, sourceId));

            _securityMapper.LoadGroupData(_securityMapUsage, _securityMapId, sourceId);

            _logger.Debug(String.Format("[{0}]Completed. Security Map Id: {1} SourceId: {2}", "LoadGroupData", _securityMapId, sourceId));
        }

        public void LoadMapData(SECURITY_MAP_USAGE securityMapUsage)
        {
            _logger.Debug(String.Format("[{0}]Started. Security Map Id: {1}", "LoadMapData", _securityMapId));
            // The usage is stored before loading, so later property reads and single-id loads ask
            // the mapper for the same usage.
            _securityMapUsage = securityMapUsage;
            _securityMapper.LoadMapData(securityMapUsage, _securityMapId);

            _logger.Debug(String.Format("[{0}]Completed. Security Map Id: {1}", "LoadMapData", _securityMapId));
        }

        public void PurgeMap()
        {
            _logger.Debug(String.Format("[{0}]Security Map Id: {1} Purge Requested", "PurgeMap", _securityMapId));
            _securityMapper.PurgeMap(_securityMapId);
            _logger.Debug(String.Format("[{0}]Security Map Id: {1} Purge Completed", "PurgeMap", _securityMapId));
        }

        /// <summary>
        /// Every read calls the mapper again and nothing is cached here, so each access returns
        /// whatever dictionary the mapper holds for the current usage and map id.
        /// </summary>
        public ConcurrentDictionary<string, UserMappingItem> Users
        {
            get
            {
                return _securityMapper.Users(_securityMapUsage, _securityMapId);
            }
        }

        public ConcurrentDictionary<string, GroupMappingItem> Groups
        {
            get
            {
                return _securityMapper.Groups(_securityMapUsage, _securityMapId);
            }
        }

        public ConcurrentDictionary<string, HashSet<IGroupMember>> GroupGroups
        {
            get
            {
                return _securityMapper.GroupGroups(_securityMapUsage, _securityMapId);
            }
        }

        public ConcurrentDictionary<string, HashSet<IGroupMember>> GroupUsers
        {
            get
            {
                return _securityMapper.GroupUsers(_securityMapUsage, _securityMapId);
            }
        }

        public ConcurrentDictionary<string, HashSet<GroupLevel>> GroupLevels
        {
            get
            {
                return _securityMapper.GroupLevels(_securityMapUsage, _securityMapId);
            }
        }
        #endregion
        #region Get methods

        /// <summary>
        /// Loads just this id from the mapper on a miss and retries the lookup, returning null if
        /// it is still absent. A found user not yet used is marked used and modified, so the next
        /// UpdateSecurityDataChanges saves it.
        /// </summary>
        UserMappingItem GetUserSourceId(string sourceId)
        {
            UserMappingItem ret;

            if (!Users.TryGetValue(sourceId, out ret))
            {
                _securityMapper.LoadUserData(_securityMapUsage, _securityMapId, sourceId);
                Users.TryGetValue(sourceId, out ret);
            }

            if (ret != null && !ret.IsUsed)
            {
                ret.IsUsed = true;
                ret.IsModified = true;
            }

            return ret;
        }

        public GroupMappingItem GetGroupBySourceId(string sourceId, int level, bool track = false)
        {
            GroupMappingItem ret = Groups.ContainsKey(sourceId) ? Groups[sourceId] : null;
            // On a miss the mapper loads this single id and the lookup is retried; ret stays null
            // if the id is still unknown.
            if (!Groups.TryGetValue(sourceId, out ret))
            {
                _securityMapper.LoadGroupData(_securityMapUsage, _securityMapId, sourceId);
                Groups.TryGetValue(sourceId, out ret);
            }

            // Only with track set is a not-yet-used group marked used and modified; loop-control
            // groups are never marked.
            if (track && ret != null && !Groups[sourceId].IsUsed && Groups[sourceId].Type != GroupMappingType.LOOPCONTROLGROUP)
            {
                Groups[sourceId].IsUsed = true;
                Groups[sourceId].IsModified = true;
            }

            // With track set and a level above zero, a new GroupLevel is recorded under
            // _updateLocker, the lock UpdateSecurityDataChanges also holds. TryAdd creates the set
            // only the first time this source id is seen. For example, level 2 adds Level "2" with
            // IsNew true, and the next save stores it and clears IsNew.
            if (track && ret != null && level > 0 && Groups[sourceId].Type != GroupMappingType.LOOPCONTROLGROUP)
            {
                lock(_updateLocker)
                {
                    GroupLevels.TryAdd(ret.SourceId, new HashSet<GroupLevel>());
                    GroupLevels[ret.SourceId].Add(new GroupLevel()
                    {
                        ConnectionId = _securityMapId,
                        GroupId = ret.Id,
                        GroupSourceId = ret.SourceId,
                        Level = level.ToString(),
                        IsNew = true
                    });
                }
            }

        return ret;
        }

        System.Collections.Generic.HashSet<IGroupMember> GetGroupGroupsBySourceId(string sourceId)
        {
            // For a group with no nested groups, a fresh empty set is returned and not stored, so
            // callers can iterate without null checks.
            return GroupGroups.ContainsKey(sourceId) ? GroupGroups[sourceId] : new System.Collections.Generic.HashSet<IGroupMember>();
        }

        System.Collections.Generic.HashSet<IGroupMember> GetGroupUsersBySourceId(string sourceId)
        {
            // Same pattern for member users: unknown groups get a new empty set.
            return GroupUsers.ContainsKey(sourceId) ? GroupUsers[sourceId] : new System.Collections.Generic.HashSet<IGroupMember>();
        }

        public SecurityDefinition ResolveUser(string sourceId)
        {
            var ret = new SecurityDefinition();

            // Loads the id up front when absent; GetUserSourceId would also load it on a miss.
            if (!Users.ContainsKey(sourceId)) LoadUserData(sourceId);

            UserMappingItem userMappingItem = null;
            // Ids starting with "S-" in any case are also looked up live in the directory. This
            // may add the user, replace it when its state changed, or mark an existing entry
            // invalid and inactive when the directory has no such user.
            if (sourceId.ToUpper().StartsWith("S-"))
            {
                ResolveTargetUser(sourceId);
            }
            userMappingItem = GetUserSourceId(sourceId);

            // Statuses are checked in order: NOTFOUND, NOTVALID, NOTACTIVE, then SUCCESS with one
            // user when AdAccount is non-empty, or IGNORED when it is empty.
            if (userMappingItem == null)
            {
                ret.Status = ENUM_RESOLVEACCOUNT.NOTFOUND;
            }
            else
            {
                if (!userMappingItem.IsValid) ret.Status = ENUM_RESOLVEACCOUNT.NOTVALID;
                else
                {
                    if (!userMappingItem.IsActive) ret.Status = ENUM_RESOLVEACCOUNT.NOTACTIVE;
                    else
                    {
                        if (!string.IsNullOrEmpty(userMappingItem.AdAccount))
                        {
                            ret.Status = ENUM_RESOLVEACCOUNT.SUCCESS;
                            ret.Users.Add(CreateSystemIdentityInfo(userMappingItem));
                        }
                        else ret.Status = ENUM_RESOLVEACCOUNT.IGNORED;
                    }
                }
            }

            _logger.Debug("[ResolveUser]Resolving User for SourceId: " + sourceId + " Status:" + ret.Status);
            return ret;
        }

        void ResolveTargetUser(string sid)
        {
            // Directory lookup and map update run as one step under a static lock, so only one
            // user lookup runs at a time across all instances.
            lock(_targetUserLocker)
            {
                IUser user = TargetDirectory.GetUserByInternalIdentifier(sid);
                CreateUserFromIUser(user, sid);
            }
        }

        void CreateUserFromIUser(IUser user, string sourceId)
        {
            // With no directory user, an existing entry is flagged invalid, inactive and modified;
            // an id not in the map is left alone.
            if (user == null && Users.ContainsKey(sourceId))
            {
                Users[sourceId].IsActive = false;
                Users[sourceId].IsValid = false;
                Users[sourceId].IsModified = true;
            }
            else
            {
                if (user != null)
                {
                    var newData = CreateNewUser();
                    newData.ConnectionId = _securityMapId;
                    newData.Title = user.DisplayIdentifier;
                    newData.AdAccount = user.DisplayIdentifier;
                    newData.AdSid = user.InternalIdentifier;
                    newData.SourceId = sourceId;
                    newData.IsValid = true;
                    // A disabled directory account still gives a valid entry, only an inactive
                    // one.
                    newData.IsActive = !user.Disabled;
                    newData.IsModified = true;

                    // A new id is added and saved at once through UpdateSecurityDataChanges. An
                    // existing entry is replaced only when validity or active state differ, and it
                    // keeps its NullableId.
                    if (!Users.ContainsKey(newData.SourceId))
                    {
                        Users.TryAdd(newData.SourceId, newData);
                        UpdateSecurityDataChanges();
                    }
                    else
                    {
                        // A replacement is not saved here; its IsModified flag leaves it for the
                        // next UpdateSecurityDataChanges.
                        if (Users[newData.SourceId].IsValid != newData.IsValid ||
                            Users[sourceId].IsActive != newData.IsActive)
                        {
                            newData.NullableId = Users[newData.SourceId].NullableId;
                            Users[newData.SourceId] = newData;
                        }
                    }
                }
            }
        }


        public SecurityDefinition ResolveGroup(string sourceId, bool trackLevels, int level)
        {
            var ret = new SecurityDefinition();

            if (!Groups.ContainsKey(sourceId)) LoadGroupData(sourceId);

            GroupMappingItem groupMappingItem = null;
            // Same live directory check as for users, but it goes through the group path, which
            // also marks new groups as used.
            if (sourceId.ToUpper().StartsWith("S-"))
            {
                ResolveTargetGroup(sourceId);
            }
            // trackLevels is passed as track, so usage marking and level recording happen only
            // when it is true.
            groupMappingItem = GetGroupBySourceId(sourceId, level, trackLevels);

            if (groupMappingItem == null)
            {
                ret.Status = ENUM_RESOLVEACCOUNT.NOTFOUND;
                return ret;
            }
            else
            {
                // A loop-control group points to another group through its ADSid, and that group
                // is fetched in its place. Only one such redirect is followed.
                if (groupMappingItem.Type == GroupMappingType.LOOPCONTROLGROUP) groupMappingItem = GetGroupBySourceId(groupMappingItem.ADSid, level, trackLevels);
                if (groupMappingItem == null)
                {
                    ret.Status = ENUM_RESOLVEACCOUNT.NOTFOUND;
                    return ret;
                }

                // Invalid gives NOTVALID and inactive gives NOTACTIVE. Any status other than Valid
                // then gives IGNORED.
                if (groupMappingItem.Status == GroupMappingStatus.Invalid) ret.Status = ENUM_RESOLVEACCOUNT.NOTVALID;
                else
                {
                    if (!groupMappingItem.IsActive) ret.Status = ENUM_RESOLVEACCOUNT.NOTACTIVE;
                    else
                    {
                        if (groupMappingItem.Status == GroupMappingStatus.Valid)
                        {
                            // Static, DOMAINLOCAL and ROLE groups return themselves with SUCCESS;
                            // Expanded groups return their members. Any other type adds nothing
                            // and leaves Status at its default.
                            switch (groupMappingItem.Type)
                            {
                                case GroupMappingType.Static:
                                case GroupMappingType.DOMAINLOCAL:
                                case GroupMappingType.ROLE:
                                    {
                                        ret.Status = ENUM_RESOLVEACCOUNT.SUCCESS;
                                        ret.Groups.Add(CreateSystemIdentityInfo(groupMappingItem));
                                    }
                                    break;
                                case GroupMappingType.Expanded:
                                    {
                                        ret.Status = ENUM_RESOLVEACCOUNT.EXPANDED;
                                        HashSet<IGroupMember> groupGroups = GetGroupGroupsBySourceId(groupMappingItem.SourceId);
                                        // Nested groups are fetched without tracking, and members
                                        // missing from the map are skipped. Non-expanded ones
                                        // become group identities, while expanded ones are only
                                        // listed by source id in AdditionalExpandedGroups and are
                                        // not expanded here.
                                        foreach (var member in groupGroups)
                                        {
                                            var item = GetGroupBySourceId(member.SourceId, level, false);
                                            if (item != null)
                                            {
                                                if (item.Type != GroupMappingType.Expanded)
                                                    ret.Groups.Add(CreateSystemIdentityInfo(item));
                                                else ret.AdditionalExpandedGroups.Add(item.SourceId);
                                            }
                                        }

                                        HashSet<IGroupMember> groupUsers = GetGroupUsersBySourceId(groupMappingItem.SourceId);
                                        // Each member user goes through GetUserSourceId, which
                                        // marks it used; users that cannot be found are left out.
                                        foreach (var user in groupUsers)
                                        {
                                            var result = GetUserSourceId(user.SourceId);
                                            if (result != null) ret.Users.Add(CreateSystemIdentityInfo(result));
                                        }

                                    }
                                    break;
                            }
                        }
                        else ret.Status = ENUM_RESOLVEACCOUNT.IGNORED;
                    }
                }
            }

            _logger.Debug("[ResolveUser]Resolving Group for SourceId: " + sourceId + " Status:" + ret.Status);
            return ret;
        }

        public void ResolveTargetGroup(string sid)
        {
            // Lookup and map update run under the shared group lock, so only one group lookup runs
            // at a time across all instances.
            lock(_targetGroupLocker)
            {
               var group = TargetDirectory.GetGroupByInternalIdentifier(sid);
                CreateGroupFromIGroup(group, sid);
            }
        }

        /// <summary>
        /// Uses the group's own InternalIdentifier as the source id, so group must not be null.
        /// </summary>
        public void ResolveTargetGroup(IGroup group)
        {
            lock(_targetGroupLocker)
            {
                CreateGroupFromIGroup(group, group.InternalIdentifier);
            }
        }

        void CreateGroupFromIGroup(IGroup group, string sourceId)
        {
            // With no directory group, an existing entry becomes inactive, Invalid, unused and
            // modified; an unknown id is left alone.
            if (group == null && Groups.ContainsKey(sourceId))
            {
                Groups[sourceId].IsActive = false;
                Groups[sourceId].Status = GroupMappingStatus.Invalid;
                Groups[sourceId].IsModified = true;
                Groups[sourceId].IsUsed = false;
            }
            else
            {
                if (group != null)
                {
                    var newData = CreateNewGroup();
                    newData.ConnectionId = _securityMapId;
                    newData.Title = group.DisplayIdentifier;
                    newData.AdAccount = group.DisplayIdentifier;
                    newData.ADSid = group.InternalIdentifier;
                    newData.SourceId = sourceId;
                    newData.Status = GroupMappingStatus.Valid;
                    newData.IsActive = !group.Disabled;
                    newData.IsUsed = true;
                    newData.IsModified = true;

                    // A new id is added and saved at once. An existing entry is replaced only when
                    // status or active state differ, keeping its NullableId, and it waits for the
                    // next UpdateSecurityDataChanges.
                    if (!Groups.ContainsKey(newData.SourceId))
                    {
                        Groups.TryAdd(newData.SourceId, newData);
                        UpdateSecurityDataChanges();
                    }
                    else
                    {
                        if (Groups[newData.SourceId].Status != newData.Status ||
                            Groups[sourceId].IsActive != newData.IsActive)
                        {
                            newData.NullableId = Groups[newData.SourceId].NullableId;
                            if (newData.Status == GroupMappingStatus.Invalid) newData.IsUsed = false;
                            Groups[newData.SourceId] = newData;
                        }
                    }
                }
            }
        }
        #endregion

        /// <summary>
        /// Under _updateLocker it saves, in turn, every modified user, every modified group and
        /// every new group level through the mapper, clearing each batch's flag after its save. The
        /// Where queries are lazy, so each is enumerated again when its flags are cleared.
        /// </summary>
        public void UpdateSecurityDataChanges()
        {
            lock (_updateLocker)
            {
                {
                    IEnumerable<UserMappingItem> userMappingItems = Users.Values.Where(t => t.IsModified);
                    UpdateUsers(userMappingItems);
                    userMappingItems.ForEach(t => t.IsModified = false);

                    IEnumerable<GroupMappingItem> groupMappingItems = Groups.Values.Where(t => t.IsModified);
                    UpdateGroups(groupMappingItems);
                    groupMappingItems.ForEach(t => t.IsModified = false);

                    IEnumerable<GroupLevel> groupLevelItems = GroupLevels.SelectMany(t => t.Value).Where(t => t.IsNew);
                    _securityMapper.UpdateGroupLevels(groupLevelItems);
                    groupLevelItems.ForEach(t => t.IsNew = false);
                }
            }
        }


        /// <summary>
        /// ID is the source id, SID the directory sid and ItemID the stored mapping id. Name and
        /// ActiveDirectoryId are set through casts to the V4 SystemIdentityInfo type.
        /// </summary>
        SystemIdentityInfo CreateSystemIdentityInfo(GroupMappingItem groupMappingItem)
        {
            var ret = new SystemIdentityInfo();
            ret.ID = groupMappingItem.SourceId;
            ((DorbeRex.Search.Service.Interfaces.V4.SystemIdentityInfo)ret).Name = groupMappingItem.Title;
            ((DorbeRex.Search.Service.Interfaces.V4.SystemIdentityInfo)ret).ActiveDirectoryId = groupMappingItem.AdAccount;
            ret.SID = groupMappingItem.ADSid;
            ret.ItemID = groupMappingItem.Id;
            ret.IsGroup = true;            
            return ret;
        }

        /// <summary>
        /// Mirrors the group version, with IsGroup false and no ItemID set.
        /// </summary>
        SystemIdentityInfo CreateSystemIdentityInfo(UserMappingItem userMappingItem)
        {
            var ret = new SystemIdentityInfo();
            ret.ID = userMappingItem.SourceId;
            ((DorbeRex.Search.Service.Interfaces.V4.SystemIdentityInfo)ret).Name = userMappingItem.Title;
            ((DorbeRex.Search.Service.Interfaces.V4.SystemIdentityInfo)ret).ActiveDirectoryId = userMappingItem.AdAccount;
            ret.IsGroup = false;
            ret.SID = userMappingItem.AdSid;
            return ret;
        }
        #region Update methods
        /// <summary>
        /// The mapper only creates the item; it enters the map only when a caller adds it.
        /// </summary>
        public GroupMappingItem CreateNewGroup()
        {
            return _securityMapper.CreateNewGroup();
        }

        public UserMappingItem CreateNewUser()
        {
            return _securityMapper.CreateNewUser();
        }

        /// <summary>
        /// The mapper returns source id and new id pairs, and each pair is written back to Id and
        /// NullableId with IsModified cleared. For example, a pair ("u1", 42) sets Users["u1"].Id
        /// to 42. Every returned key must be in Users, or the indexer throws KeyNotFoundException.
        /// </summary>
        public void UpdateUsers(IEnumerable<UserMappingItem> mappingItems, bool initialSecuritySync = false)
        {
            lock(_userLocker)
            {
                var newIds = _securityMapper.UpdateUsers(mappingItems, initialSecuritySync);
                foreach(var item in newIds)
                {
                    Users[item.Key].Id = item.Value;
                    Users[item.Key].NullableId = item.Value;
                    Users[item.Key].IsModified = false;
                }
            }
        }

        /// <summary>
        /// Same write-back as UpdateUsers, applied to Groups; every returned key must exist there.
        /// </summary>
        public void UpdateGroups(IEnumerable<GroupMappingItem> mappingItems, bool initialSecuritySync = false)
        {
            lock(_groupLocker)
            {
                var newIds = _securityMapper.UpdateGroups(mappingItems, initialSecuritySync);
                foreach(var item in newIds)
                {
                    Groups[item.Key].Id = item.Value;
                    Groups[item.Key].NullableId = item.Value;
                    Groups[item.Key].IsModified = false;
                }
            }
        }

        /// <summary>
        /// Passed straight to the mapper under its own static lock; the GroupUsers dictionary is
        /// not touched here.
        /// </summary>
        public void UpdateGroupUsers(IEnumerable<IGroupMember> mappingItems, bool initialSecuritySync = false)
        {
            lock(_groupUserLocker)
            {
                _securityMapper.UpdateGroupUsers(mappingItems, initialSecuritySync);
            }
        }

        /// <summary>
        /// Passed straight to the mapper under its own static lock; GroupGroups is not touched
        /// here.
        /// </summary>
        public void UpdateGroupGroups(IEnumerable<IGroupMember> mappingItems, bool initialSecuritySync = false)
        {
            lock(_groupGroupLocker)
            {
                _securityMapper.UpdateGroupGroups(mappingItems, initialSecuritySync);
            }
        }
        #endregion

        /// <summary>
        /// Refreshes the entry from the given directory group, then fetches it with track left
        /// false. As a result, level is never recorded and the group is not marked used by this
        /// call.
        /// </summary>
        public GroupMappingItem GetGroupMapping(IGroup group, int level)
        {
            ResolveTargetGroup(group);
            return GetGroupBySourceId(group.InternalIdentifier, level);
        }
    }
}
