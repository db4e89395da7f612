using System;
using System.Threading;
using DorbeRex.Search.DataAccess;
using DorbeRex.Search.Service.Interfaces.V4;

namespace DorbeRex.Toolkit.Common.Crawl
{
    /// <summary>
    ///   Represents a contract that describes a repository for security and content information.
    /// </summary>
    /// <remarks>
    ///   Information obtained from the <see cref="ICrawlSource"/> is used to create the Security and Content maps.
    /// </remarks>
    public interface ICrawlSource
    {
        /// <summary>
        /// These flags report which kinds of security data this source loads.
        /// </summary>
        bool IsUserLoadEnabled { get; }
        bool IsGroupLoadEnabled { get; }
        bool IsUserGroupLoadEnabled { get; }
        bool IsGroupGroupsLoadEnabled { get; }
        /// <summary>
        /// Users and groups are read in pages driven by a SyncToken, and the operation can be
        /// cancelled.
        /// </summary>
        SystemIdentityInfoPageReturn GetUsers(SyncToken syncToken, CancellationToken cancellationToken);
        SystemIdentityInfoPageReturn GetGroups(SyncToken syncToken, CancellationToken cancellationToken);
        /// <summary>
        /// Takes one group ID and returns the IDs of its nested groups, or its users for
        /// GetGroupsUsers.
        /// </summary>
        string[] GetGroupsGroups(string groupId, CancellationToken cancellationToken);
        string[] GetGroupsUsers(string groupId, CancellationToken cancellationToken);
        /// <summary>
        /// sii is passed by reference so the script can change the identity in place; curCount
        /// gives its position in the run.
        /// </summary>
        void ProcessUserScript(ref global::SystemIdentityInfo sii, int curCount, out string scriptTrace);
        void ProcessGroupsScript(ref global::SystemIdentityInfo sii, int curCount, out string scriptTrace);
        /// <summary>
        /// Called once the security sync has finished, after all users and groups have been read.
        /// </summary>
        void PostSecuritySync();

        /// <summary>
        /// Validate the prerequisites of a repository target.
        /// </summary>
        /// <param name="jobType">Crawl job or index job.</param>
        /// <param name="connection">The connection instance.</param>
        /// <param name="reason">The reason the prerequisites are not met.</param>
        /// <returns>True indicates all prerequisites are met. False indicates one or more prerequisites are not met.</returns>
        bool ValidateTaskPrerequisites(Type jobType, ConnectionItem connection, out string reason);
    }
}
