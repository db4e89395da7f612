using RallaRen.Connectors.AzureBlob.Business.Graph;
using RallaRen.Connectors.AzureBlob.Business.Models;
using DorbeRex.Search.Logging;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace RallaRen.Connectors.AzureBlob
{
	/// <summary>
	/// Concrete implementation of the ACL API.
	/// </summary>
	public class AzureBlobSecurityProvider
	{
		/// <summary>
		/// Gets a logger instance for this class.
		/// </summary>
		private static readonly ILogger _logger = LogManager.GetLogger(typeof(AzureBlobSecurityProvider));

		/// <summary>
		/// An instance of GraphClient.
		/// </summary>
		private readonly IGraphClient _graphClient;

		/// <summary>
		/// An instance of APIBlobServiceClient.
		/// </summary>
		private readonly AzureBlobClient _azureBlobClient;

		/// <summary>
		/// An instance of Cache manager.
		/// </summary>
		private readonly CacheManager _cacheManager;

		/// <summary>
		/// Initializes a new instance of the <see cref="AzureBlobSecurityProvider"/> class.
		/// </summary>
		/// <param name="connectionId">The unique identifier of the Plug-in instance.</param>
		/// <param name="account">The account name that associated with blob and directory.</param>
		/// <param name="applicationId">The application Id of the application registered in AD.</param>
		/// <param name="storageAccResourceId">The storage account resource Id.</param>
		/// <param name="tenantName">The AD tenant name.</param>
		/// <param name="graphClient">An <see cref="IGraphClient"/> instance.</param>
		public AzureBlobSecurityProvider(int connectionId, string account, string applicationId, string storageAccResourceId, string tenantName, IGraphClient graphClient)
		{
			_graphClient = graphClient;
			_cacheManager = new CacheManager();
			_azureBlobClient = new AzureBlobClient(connectionId, account, applicationId, storageAccResourceId, tenantName);
		}

		/// <summary>
		/// Get all users for given group which have access to resources.
		/// </summary>
		/// <param name="connectionId">The unique identifier of the Plug-in instance.</param>
		/// <param name="groupId">The group identifier to get users from.</param>
		public string[] GetGroupUsers(int connectionId, string groupId)
		{
			// For anonymous groups, return nothing since they do not have members
			if (groupId == "true" || groupId == "windows")
			{
				// These two ids are treated as having no members, and the check comes before the
				// prefix test.
				return new string[0];
			}

			// If query for reader group members.
			if (groupId.StartsWith("Readers_"))
			{
				// Ids starting with "Readers_" are resolved from container role assignments, not
				// from Graph group membership.
				return GetReaderGroupsMembers(connectionId, groupId, MemberType.User);
			}

			// For Other group members. same like GetGroupMembers Method. Leaving it here and the method to make the code more readable
			var cache = this._cacheManager.GetMembersCache(connectionId);
			GraphGroupMembers value;
			// The cache is keyed by group id per connection, so Graph is queried once per group
			// until the cache is cleared.
			if (!cache.TryGetValue(groupId, out value))
			{
				cache[groupId] = value = GetGroupMembers(groupId);
			}

			return value.UserIds.ToArray();
		}

		/// <summary>
		/// Get all groups for given group which have access to resources.
		/// </summary>
		/// <param name="connectionId">The unique identifier of the Plug-in instance.</param>
		/// <param name="groupId">The group identifier to get groups from.</param>
		public string[] GetGroupGroups(int connectionId, string groupId)
		{
			// For anonymous groups, return nothing since they do not have members
			if (groupId == "true" || groupId == "windows")
			{
				return new string[0];
			}

			// If query for reader group members.
			if (groupId.StartsWith("Readers_"))
			{
				return GetReaderGroupsMembers(connectionId, groupId, MemberType.Group);
			}

			// For Other group members. same like GetGroupMembers Method. Leaving it here and the method to make the code more readable
			var cache = this._cacheManager.GetMembersCache(connectionId);
			GraphGroupMembers value;
			if (!cache.TryGetValue(groupId, out value))
			{
				cache[groupId] = value = GetGroupMembers(groupId);
			}

			return value.GroupIds.ToArray();
		}

		/// <summary>
		/// Get All users from AAD
		/// </summary>
		public List<GraphUser> GetUsers()
		{
			return _graphClient.GetUsers();
		}

		/// <summary>
		/// Get all groups from AAD
		/// </summary>
		public List<GraphGroup> GetGroups()
		{
			return _graphClient.GetGroups();
		}

		/// <summary>
		/// Get all given group's direct members - users and groups.
		/// </summary>
		/// <param name="groupId">The group identifier to get members from.</param>
		public GraphGroupMembers GetGroupMembers(string groupId)
		{
			return _graphClient.GetGroupMembers(groupId);
		}

		/// <summary>
		/// Get all members using reader_container.
		/// </summary>
		/// <param name="connectionId">The unique identifier of the Plug-in instance.</param>
		/// <param name="groupId">The group identifier to get users or groups from.</param>
		/// <param name="memberType">The member type</param>
		private string[] GetReaderGroupsMembers(int connectionId, string groupId, MemberType memberType)
		{
			List<string> users;
			if (memberType == MemberType.User)
			{
				var users_cache = this._cacheManager.GetUsers(connectionId);
				// A null list means nothing is cached; an empty list counts as cached, so it is
				// not fetched again.
				if (users_cache == null)
				{
					var adUsers = GetUsers();
					var userIds = adUsers.Select(u => u.Id).ToList();
					this._cacheManager.PopulateUsers(connectionId, userIds);

					users_cache = userIds;
				}

				users = users_cache;
			}
			else
			{
				var groups_cache = this._cacheManager.GetGroups(connectionId);
				if (groups_cache == null)
				{
					var adGroups = GetGroups();
					var groupIds = adGroups.Select(g => g.Id).ToList();
					this._cacheManager.PopulateGroups(connectionId, groupIds);

					groups_cache = groupIds;
				}

				users = groups_cache;
			}

			var result = new List<string>();

			// Everything after the first underscore is the container name, so "Readers_my_box"
			// gives "my_box".
			var containerName = groupId.Substring(groupId.IndexOf('_') + 1);

			var roles = _azureBlobClient.GetRoleAssignments(containerName);

			foreach (var role in roles)
			{
				var permissions = _azureBlobClient.GetPermissionsForRole(role.RoleDefinitionId);
				foreach (var permission in permissions)
				{
					// Only principals that exist in the fetched user or group list are returned,
					// so a user id is never reported as a group member and the reverse.
					if (users.Contains(role.PrincipalId))
					{
						// Any listed wildcard or container read permission qualifies; the first
						// match is enough, so the loop stops for this role.
						if (permission == "*" || permission.Contains("*/read") || permission.Contains("containers/read") || permission.Contains("containers/*"))
						{
							result.Add(role.PrincipalId);
							break;
						}
					}
				}
			}

			// One principal can hold several qualifying roles, so duplicates are removed here.
			return result.Distinct().ToArray();
		}

		enum MemberType
		{
			User,
			Group
		} ;
	}
}
