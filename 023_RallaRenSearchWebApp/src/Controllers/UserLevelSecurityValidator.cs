using System;
using System.Collections.Generic;
using System.Linq;
using DorbeRex.Search.Common;
using DorbeRex.Search.DataAccess;
using RallaRen.Search.Security;
using RallaRen.Search.WebApp.LegacyApi.Models;

namespace RallaRen.Search.WebApp.Controllers
{
    /// <summary>
    /// Tells the test bench whether a user may read a crawled item: the item's ACL property (the
    /// one marked isBADocACL) holds "0000" followed by a group mapping id or a lower-cased account
    /// name for each grant, and the same after the deny prefix "9" for each deny; a deny match wins.
    /// </summary>
    public abstract class UserLevelSecurityValidator
    {
        private const string GrantPrefix = "0000";
        private const string DenyPrefix = "9";

        protected readonly string UserName;
        protected readonly string UserSid;
        protected readonly int ConnectionId;
        protected readonly IDalServiceFactory DalServiceFactory;
        private List<string> _userEntries;

        protected UserLevelSecurityValidator(string userName, string userSid, int connectionId, IDalServiceFactory dalServiceFactory)
        {
            UserName = userName;
            UserSid = userSid;
            ConnectionId = connectionId;
            DalServiceFactory = dalServiceFactory;
        }

        public string Errors { get; private set; }

        /// <summary>
        /// The groups of the connection the user belongs to.
        /// </summary>
        protected abstract IEnumerable<UserGroup> GetUserGroups(NativeSecurityHelper helper);

        public string GetMembershipInformationString(CrawlItemData item, out bool hasPermission)
        {
            hasPermission = false;
            var acl = item.metadata.Where(p => p.isBADocACL).SelectMany(p => p.dataValue as string[] ?? new string[0]).ToList();
            if (_userEntries == null)
            {
                try
                {
                    var connection = DalServiceFactory.GetConnectionService().Get(ConnectionId);
                    var helper = new NativeSecurityHelper(DalServiceFactory, TargetDirectoryFactory.Create(DalServiceFactory, connection));
                    _userEntries = GetUserGroups(helper).Where(g => g.ConnectionId == ConnectionId)
                        .Select(g => GrantPrefix + g.GroupId).ToList();
                }
                catch (Exception ex)
                {
                    Errors = "Cannot read the groups of user '" + UserName + "': " + ex.Message;
                    return string.Empty;
                }
                _userEntries.Add(GrantPrefix + CommonMethods.RemoveBadChars(UserName.ToLower(), false, "!"));
                _userEntries.Add(GrantPrefix);
            }

            var denied = _userEntries.Where(e => acl.Contains(DenyPrefix + e)).ToList();
            var granted = _userEntries.Where(acl.Contains).ToList();
            hasPermission = granted.Any() && !denied.Any();
            if (denied.Any())
                return "User '" + UserName + "' is denied by: " + string.Join(", ", denied);
            return granted.Any()
                ? "User '" + UserName + "' is granted by: " + string.Join(", ", granted)
                : "User '" + UserName + "' matches no entry of the item's ACL.";
        }
    }

    /// <summary>
    /// Native security: the user's native groups of the connection.
    /// </summary>
    public class NativeSecurityValidator : UserLevelSecurityValidator
    {
        public NativeSecurityValidator(string userName, string userSid, int connectionId, IDalServiceFactory dalServiceFactory)
            : base(userName, userSid, connectionId, dalServiceFactory)
        {
        }

        protected override IEnumerable<UserGroup> GetUserGroups(NativeSecurityHelper helper)
        {
            return helper.RetrieveUserTransitiveNativeGroups(new List<string> { UserName, UserSid }, new List<string>(), new List<int> { ConnectionId });
        }
    }

    /// <summary>
    /// Target directory security: the groups the user has through the target directory's groups
    /// mapped to the connection, and its native groups.
    /// </summary>
    public class TargetDirectorySecurityValidator : UserLevelSecurityValidator
    {
        public TargetDirectorySecurityValidator(string userName, string userSid, int connectionId, IDalServiceFactory dalServiceFactory)
            : base(userName, userSid, connectionId, dalServiceFactory)
        {
        }

        protected override IEnumerable<UserGroup> GetUserGroups(NativeSecurityHelper helper)
        {
            return helper.GetGroupsForUsers(new List<string> { UserName }, new List<string>(), new List<int> { ConnectionId });
        }
    }
}
