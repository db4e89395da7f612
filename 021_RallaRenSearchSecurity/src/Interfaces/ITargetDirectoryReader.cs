using RallaRen.Search.Security.Interfaces;
using System.Collections.Generic;
using DorbeRex.Search.DataAccess;

namespace RallaRen.Search.Security.Interfaces
{
    /// <summary>
    /// Target directory reader interface.
    /// </summary>
    public interface ITargetDirectoryReader
    {
        #region Download Helper Methods

        /// <summary>
        /// Gets the default user mapping script
        /// </summary>
        string DefaultUserMappingScript {get;}

        /// <summary>
        /// Gets the default group mapping script
        /// </summary>
        string DefaultGroupMappingScript {get;}
        #endregion Download Helper Methods

        #region Identity Lookup
        /// <summary>
        /// Gets a user with the specified internal identifier.
        /// </summary>
        /// <param name="internalIdentifier">The user's internal identifier.</param>
        /// <returns>The user or null if the user does not exist.</returns>
        IUser GetUserByInternalIdentifier(string internalIdentifier);

        /// <summary>
        /// Get user from external identity mapping
        /// </summary>
        /// <param name="userMappingItem"></param>
        /// <returns></returns>
        IUser GetUserByInternalIdentifier(DorbeRex.Search.DataAccess.UserMappingItem userMappingItem);

        /// <summary>
        /// Gets a user with the specified display identifier.
        /// </summary>
        /// <param name="displayIdentifier">The user's display identifier.</param>
        /// <returns>The user or null if the user does not exist.</returns>
        IUser GetUserByDisplayIdentifier(string displayIdentifier);

        /// <summary>
        /// Gets a user with the specified attribute name and value.
        /// </summary>
        /// <param name="attributeName">The attribute name.</param>
        /// <param name="attributeValue">The attribute value.</param>
        /// <returns>The user or null if the user does not exist.</returns>
        IUser GetUserByAttribute(string attributeName, string attributeValue);

        /// <summary>
        /// Gets a group with the specified internal identifier.
        /// </summary>
        /// <param name="internalIdentifier">The group's internal identifier.</param>
        /// <returns>The group or null if the group does not exist.</returns>
        IGroup GetGroupByInternalIdentifier(string internalIdentifier);

        /// <summary>
        /// Get group from external identity mapping
        /// </summary>
        /// <param name="groupMappingItem"></param>
        /// <returns></returns>
        IGroup GetGroupByInternalIdentifier(DorbeRex.Search.DataAccess.GroupMappingItem groupMappingItem);

        /// <summary>
        /// Gets a group with the specified display identifier.
        /// </summary>
        /// <param name="displayIdentifier">The group's display identifier.</param>
        /// <returns>The group or null if the group does not exist.</returns>
        IGroup GetGroupByDisplayIdentifier(string displayIdentifier);

        /// <summary>
        /// Gets all group memberships for the given user or group identifier
        /// </summary>
        /// <param name="identity">The identity of user or group.</param>
        /// <returns>The groups.</returns>
        IEnumerable<IGroup> GetGroupMemberships(IIdentity identity);

        /// <summary>
        /// Gets all group memberships for the given user identifier (Username, SID...)
        /// </summary>
        /// <param name="identifier">The identifier of user or group. Maybe user-name, sid,...</param>
        /// <returns>The groups.</returns>
        IEnumerable<IGroup> GetUserGroupMemberships(string identifier);

        /// <summary>
        /// Gets all group members.
        /// </summary>
        /// <param name="group">The group.</param>
        /// <returns>The members.</returns>
        IEnumerable<IIdentity> GetGroupMembers(IGroup group);

        /// <summary>
        /// Gets the everyone group.
        /// </summary>
        IGroup EveryoneGroup {get;}

        /// <summary>
        /// Gets the authenticated users group.
        /// </summary>
        IGroup AuthenticatedUsersGroup {get;}

        /// <summary>
        /// Converts a login name to the canonical form of the display identifier
        /// </summary>
        /// <param name="displayIdentifier">Original display identifier (login name).</param>
        /// <returns>Canonical form of the user display identifier.</returns>
        string GetUserDisplayName(string displayIdentifier);

        /// <summary>
        /// Validates configuration
        /// </summary>
        /// <returns></returns>
        TargetDirectoryValidationStatusInfo ValidateConfiguration();
        #endregion Identity Lookup

        #region Cache Maintainance Methods

        /// <summary>
        /// Performs a reload of the target directory user cache if it is empty.
        /// </summary>
        void GetUsersAndUpdateCache();
        
        /// <summary>
        /// Performs a reload of the target directory group cache if it is empty.
        /// </summary>
        void GetGroupsAndUpdateCache();

        /// <summary>
        /// Keeps the target directory cache alive.
        /// </summary>
        void CacheKeepAlive();

        /// <summary>
        /// Gets a value indicating whether the target directory group cache has loaded or not.
        /// </summary>
        /// <returns>true if the cache has loaded</returns>
        bool GroupCacheLoaded();

        /// <summary>
        /// Gets a value indicating whether the target directory user cache has loaded or not.
        /// </summary>
        /// <returns>true if the cache has loaded</returns>
        bool UserCacheLoaded();
        #endregion Cache Maintainance Methods

        #region customizations

        /// <summary>
        /// True when the membership results of the reader already include indirect (nested) groups.
        /// </summary>
        bool SupportsTransitiveUserGroupMemberships { get; }

        /// <summary>
        /// Tells callers whether groups may contain other groups.
        /// </summary>
        bool SupportsNestedGroups();

        #endregion
    }
}
