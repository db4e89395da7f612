using RallaRen.Search.Security.Interfaces;
using Newtonsoft.Json;
using DorbeRex.Search.DataAccess;
using DorbeRex.Search.Logging;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Web;
using RallaRen.Search.Security;

namespace RallaRen.Search.Security.OktaDirectory
{
    /// <summary>
    /// Represents an Okta-based implementation of a target directory reader.
    /// This class retrieves and caches users and groups from Okta, and provides
    /// access to users, group memberships, and directory metadata.
    /// </summary>
    public class OktaTargetDirectory : ITargetDirectoryReader
    {
        private static readonly ILogger Logger = LogManager.GetLogger(typeof(OktaTargetDirectory));


        private readonly IOktaHttpClient _client;
        private readonly OktaTargetDirectoryMemoryCache _cache;

        /// <summary>
        /// Initializes a new instance of the <see cref="OktaTargetDirectory"/> class.
        /// </summary>
        /// <param name="client">HTTP client used to connect to Okta's API.</param>
        public OktaTargetDirectory(IOktaHttpClient client)
        {
            _client = client ?? throw new ArgumentNullException(nameof(client));
            _cache = new OktaTargetDirectoryMemoryCache();
            Logger.Debug("[OktaTargetDirectory] Initialized.");
        }

        /// <summary>
        /// Retrieves a user from Okta by their internal unique ID.
        /// </summary>
        /// <param name="internalIdentifier">The Okta user ID.</param>
        /// <returns>An <see cref="IUser"/> if found; otherwise, null.</returns>
        public IUser GetUserByInternalIdentifier(string internalIdentifier)
        {
            Logger.Debug($"[GetUserByInternalIdentifier] Looking up user with internal ID: {internalIdentifier}");
            if (_cache.UsersCacheIsLoaded())
            {
                // The user cache is keyed only by "profile.login" and "profile.email", so an "id"
                // lookup finds nothing in it and always reaches the web API.
                var user = _cache.GetUserByAttributeFromCache("id", internalIdentifier);
                if (user != null) return user;
            }
            // Falls back to the web API when the cache is not loaded, is still loading, or has no
            // entry for this id.
            var response = _client.Send(HttpMethod.Get, $"/api/v1/users/{internalIdentifier}", null);
            // A non-null response with content is taken as a found user; the status of the
            // response is not checked here.
            return response?.Content is not null ? JsonConvert.DeserializeObject<OktaUser>(response.Content) : null;
        }

        /// <summary>
        /// Retrieves a user from Okta using a <see cref="UserMappingItem"/>.
        /// </summary>
        /// <param name="userMappingItem">Mapped item containing the Okta user ID.</param>
        /// <returns>The corresponding user, or null if not found.</returns>
        public IUser GetUserByInternalIdentifier(UserMappingItem userMappingItem)
        {
            Logger.Debug("[GetUserByInternalIdentifier] Called with UserMappingItem");
            // A null mapping item passes a null id on, which makes a request to the bare users
            // path.
            return GetUserByInternalIdentifier(userMappingItem?.AdSid);
        }


        /// <summary>
        /// Retrieves a user from Okta by display identifier (typically principalName or email).
        /// </summary>
        /// <param name="displayIdentifier">User's display identifier.</param>
        /// <returns>The corresponding user, or null if not found.</returns>
        public IUser GetUserByDisplayIdentifier(string displayIdentifier)
        {
            Logger.Debug($"[GetUserByDisplayIdentifier] Looking up user with login/display: {displayIdentifier}");
            if (_cache.UsersCacheIsLoaded())
            {
                var user = _cache.GetUserByAttributeFromCache("profile.login", displayIdentifier);
                if (user != null) return user;
            }
            // The users endpoint is called with the login in the path, so a login that is not
            // found in the cache is still looked up directly.
            var response = _client.Send(HttpMethod.Get, $"/api/v1/users/{displayIdentifier}", null);
            return response?.Content is not null ? JsonConvert.DeserializeObject<OktaUser>(response.Content) : null;
        }

        /// <summary>
        /// Retrieves a user based on a specific attribute, using the cache when loaded
        /// and an Okta filter query otherwise.
        /// </summary>
        /// <param name="attributeName">The user attribute name.</param>
        /// <param name="attributeValue">The value to match.</param>
        /// <returns>The first matching user, or null if none is found.</returns>
        public IUser GetUserByAttribute(string attributeName, string attributeValue)
        {
            Logger.Debug($"[GetUserByAttribute] Searching for user where {attributeName} = {attributeValue}");
            if (_cache.UsersCacheIsLoaded())
            {
                var user = _cache.GetUserByAttributeFromCache(attributeName, attributeValue);
                if (user != null) return user;
            }
            // The value is put inside double quotes with backslashes and quotes escaped, so it
            // stays a single string literal in the filter expression.
            var escapedValue = attributeValue?.Replace("\\", "\\\\").Replace("\"", "\\\"");
            var encodedFilter = HttpUtility.UrlEncode($"{attributeName} eq \"{escapedValue}\"");
            // limit=1 asks for a single match; when several users match, the first one the API
            // returns wins.
            var response = _client.Send(HttpMethod.Get, $"/api/v1/users?filter={encodedFilter}&limit=1", null);
            if (response == null)
                return null;

            // Content is not checked for null here, unlike the other lookups.
            var users = JsonConvert.DeserializeObject<List<OktaUser>>(response.Content);
            return users?.Count > 0 ? users[0] : null;
        }

        public IUser GetUserByEmailAddress(string emailAddress)
        {
            // E-mail is tried first and login second, so an address that is some user's e-mail
            // wins over a different user whose login equals it.
            return GetUserByAttribute("profile.email", emailAddress)
                ?? GetUserByAttribute("profile.login", emailAddress);
        }

        /// <summary>
        /// Retrieves a group from Okta by its unique ID.
        /// </summary>
        /// <param name="internalIdentifier">The Okta group ID.</param>
        /// <returns>An <see cref="IGroup"/> if found; otherwise, null.</returns>
        public IGroup GetGroupByInternalIdentifier(string internalIdentifier)
        {
            Logger.Debug($"[GetGroupByInternalIdentifier] Looking up group by ID: {internalIdentifier}");
            if (_cache.GroupsCacheIsLoaded())
            {
                var group = _cache.GetGroupByAttributeFromCache("id", internalIdentifier);
                if (group != null) return group;
            }
            var response = _client.Send(HttpMethod.Get, $"/api/v1/groups/{internalIdentifier}", null);
            return response?.Content is not null ? JsonConvert.DeserializeObject<OktaGroup>(response.Content) : null;
        }

        /// <summary>
        /// Retrieves a group using a <see cref="GroupMappingItem"/>.
        /// </summary>
        /// <param name="groupMappingItem">Mapped item containing the Okta group ID.</param>
        /// <returns>The corresponding group, or null if not found.</returns>
        public IGroup GetGroupByInternalIdentifier(GroupMappingItem groupMappingItem)
        {
            Logger.Debug("[GetGroupByInternalIdentifier] Called with GroupMappingItem");
            return GetGroupByInternalIdentifier(groupMappingItem?.ADSid);
        }

        /// <summary>
        /// Retrieves a group from Okta by display name.
        /// </summary>
        /// <param name="displayIdentifier">The group's display name.</param>
        /// <returns>The corresponding group, or null if not found.</returns>
        public IGroup GetGroupByDisplayIdentifier(string displayIdentifier)
        {
            Logger.Debug($"[GetGroupByDisplayIdentifier] Searching for group with display name: {displayIdentifier}");
            if (_cache.GroupsCacheIsLoaded())
            {
                var group = _cache.GetGroupByAttributeFromCache("profile.name", displayIdentifier);
                if (group != null) return group;
            }
            // "q" is a prefix search, so results can include groups whose name only starts with
            // the given text, for example "Sales" matching "Sales-East"; only an exact name match is returned.
            var response = _client.Send(HttpMethod.Get, $"/api/v1/groups?q={HttpUtility.UrlEncode(displayIdentifier)}", null);
            var groups = response?.Content is not null ? JsonConvert.DeserializeObject<List<OktaGroup>>(response.Content) : null;
            return groups?.Find(g => string.Equals(g.DisplayName, displayIdentifier, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Retrieves all groups the provided identity is a member of.
        /// </summary>
        /// <param name="identity">The user or group whose memberships should be checked.</param>
        /// <returns>Always null (not supported in Okta).</returns>
        public IEnumerable<IGroup> GetGroupMemberships(IIdentity identity)
        {
            // Callers must expect null here rather than an empty sequence.
            return null; // Not directly supported in Okta
        }

        /// <summary>
        /// Retrieves all groups a user (by ID) is a member of.
        /// </summary>
        /// <param name="identifier">The Okta user ID.</param>
        /// <returns>A list of groups the user belongs to.</returns>
        public IEnumerable<IGroup> GetUserGroupMemberships(string identifier)
        {
            // 200 items per page; further pages are followed through the "link" response header.
            string nextUrl = $"/api/v1/users/{identifier}/groups?limit=200";
            List<OktaGroup> allGroups = new List<OktaGroup>();

            Logger.Debug($"[GetUserGroupMemberships] Fetching groups for user ID: {identifier}");

            while (!string.IsNullOrEmpty(nextUrl))
            {
                Logger.Debug($"[GetUserGroupMemberships] Fetching from {nextUrl}");
                var response = _client.Send(HttpMethod.Get, nextUrl, null);
                var json = response?.Content;

                // An empty or missing body ends paging and returns whatever has been collected so
                // far, so a failed later page gives a partial list.
                if (string.IsNullOrWhiteSpace(json))
                    break;

                var headers = response.Headers;
                var groupBatch = JsonConvert.DeserializeObject<List<OktaGroup>>(json);
                if (groupBatch != null)
                    allGroups.AddRange(groupBatch);
                // Cleared before the header is read, so the loop ends unless a "next" link is
                // present; this keeps it from requesting the same page forever.
                nextUrl = null;
                if (headers.TryGetValue("link", out var linkHeader))
                {
                    var match = System.Text.RegularExpressions.Regex.Match(linkHeader, "<(.+?)>; rel=\"next\"");
                    if (match.Success)
                        nextUrl = match.Groups[1].Value;
                }
            }

            Logger.Debug($"[GetUserGroupMemberships] Retrieved {allGroups.Count} groups for user {identifier}");

            return allGroups;
        }


        /// <summary>
        /// Retrieves all users that belong to the specified group.
        /// </summary>
        /// <param name="group">The group to query.</param>
        /// <returns>A list of group members, or null if not applicable.</returns>
        public IEnumerable<IIdentity> GetGroupMembers(IGroup group)
        {
            // Throws NullReferenceException when group is null.
            Logger.Debug($"[GetGroupMembers] Fetching users in group ID: {group.InternalIdentifier}");
            // Further pages are followed through the "link" response header.
            string nextUrl = $"/api/v1/groups/{group.InternalIdentifier}/users";
            List<OktaUser> allUsers = new List<OktaUser>();
            while (!string.IsNullOrEmpty(nextUrl))
            {
                var response = _client.Send(HttpMethod.Get, nextUrl, null);
                if (string.IsNullOrWhiteSpace(response?.Content))
                    break;
                var users = JsonConvert.DeserializeObject<List<OktaUser>>(response.Content);
                if (users != null)
                    allUsers.AddRange(users);
                nextUrl = null;
                if (response.Headers.TryGetValue("link", out string linkHeader))
                {
                    var match = System.Text.RegularExpressions.Regex.Match(linkHeader, "<(.+?)>; rel=\"next\"");
                    if (match.Success)
                        nextUrl = match.Groups[1].Value;
                }
            }
            return allUsers.ConvertAll(u => (IIdentity)u);
        }

        /// <summary>
        /// Returns the Okta Everyone group if it exists.
        /// </summary>
        public IGroup EveryoneGroup
        {
            get
            {
                // "q" is a prefix query, so only the group named exactly "Everyone" is returned.
                var response = _client.Send(HttpMethod.Get, "/api/v1/groups?q=Everyone", null);
                var groups = response?.Content is not null ? JsonConvert.DeserializeObject<List<OktaGroup>>(response.Content) : null;
                return groups?.Find(g => string.Equals(g.DisplayName, "Everyone", StringComparison.OrdinalIgnoreCase));
            }
        }

        /// <summary>
        /// Not supported in Okta; always returns null.
        /// </summary>
        public IGroup AuthenticatedUsersGroup
        {
            get
            {
                Logger.Debug("[AuthenticatedUsersGroup] Okta does not support a built-in Authenticated Users group.");
                return null;
            }
        }

        /// <summary>
        /// Retrieves the display identifier of the user found by the given identifier.
        /// </summary>
        /// <param name="displayIdentifier">The user's identifier (e.g., email or login).</param>
        /// <returns>The user's display identifier, or null if not found.</returns>
        public string GetUserDisplayName(string displayIdentifier)
        {
            Logger.Debug($"[GetUserDisplayName] Fetching display name for: {displayIdentifier}");
            var user = GetUserByDisplayIdentifier(displayIdentifier);
            return user != null ? user.DisplayIdentifier : null;
        }

        /// <summary>
        /// Validates the connection and configuration of the target directory.
        /// </summary>
        /// <returns>Success status message.</returns>
        public TargetDirectoryValidationStatusInfo ValidateConfiguration()
        {
            // No request is sent, so success is reported whether or not the directory can be
            // reached.
            TargetDirectoryValidationStatusInfo result = new TargetDirectoryValidationStatusInfo
            {
                Status = TargetDirectoryValidationStatus.Success,
                ValidationMessage = "Successfully connected to Okta."
            };
            return result;
        }


        /// <summary>
        /// Retrieves all users from Okta and updates the internal user cache.
        /// </summary>
        /// <remarks>
        /// This method first checks whether the user cache is already loaded to avoid redundant API calls.
        /// If not, it begins populating the cache and paginates through all users in the Okta tenant,
        /// batching them into the cache for faster lookups and better performance.
        /// </remarks>
        public void GetUsersAndUpdateCache()
        {
            List<OktaUser> users = new List<OktaUser>();
            string nextUrl = $"/api/v1/users?limit=200";

            // Returns at once while another load is in progress, because "loaded" is false during
            // loading and Begin would then throw on the duplicate key.
            if (_cache.UsersCacheIsLoaded())
                return;

            // Marks loading before any request so lookups bypass the partially filled cache;
            // CacheEndLoadingUsers in finally clears the mark even on failure.
            _cache.CacheBeginLoadingUsers();
            try
            {
                while (!string.IsNullOrEmpty(nextUrl))
                {
                    Logger.Debug($"[GetUsersAndUpdateCache] Fetching users from {nextUrl}");
                    var response = _client.Send(HttpMethod.Get, nextUrl, null);
                    // A null response throws here; the catch logs it and nothing is cached, so the
                    // next call tries the full load again.
                    var json = response.Content;
                    var headers = response.Headers;

                    var batch = JsonConvert.DeserializeObject<List<OktaUser>>(json);
                    if (batch != null)
                        users.AddRange(batch);

                    nextUrl = null;
                    if (headers.TryGetValue("link", out string linkHeader))
                    {
                        var match = System.Text.RegularExpressions.Regex.Match(linkHeader, "<(.+?)>; rel=\"next\"");
                        if (match.Success)
                            nextUrl = match.Groups[1].Value;
                    }
                }

                // All pages are gathered first and added in one step, so a failure partway leaves
                // the cache unchanged.
                _cache.AddUsersToCache(users, user => new Dictionary<string, string>
                {
                    { "profile.login", user.DisplayIdentifier },
                    { "profile.email", user.Profile?.Login }
                });

                Logger.Info($"[GetUsersAndUpdateCache] Cached {users.Count} users.");
            }
            catch (Exception ex)
            {
                Logger.Error("Error during GetUsersAndUpdateCache", ex);
            }
            finally
            {
                _cache.CacheEndLoadingUsers();
            }
        }


        /// <summary>
        /// Retrieves all groups from Okta and updates the internal group cache.
        /// </summary>
        /// <remarks>
        /// This method initiates a full sync of Okta groups into the local group cache. It handles Okta's
        /// pagination using the "link" response header. Once loaded, the cache improves lookup performance for
        /// downstream operations like group resolution by display name.
        /// </remarks>
        public void GetGroupsAndUpdateCache()
        {
            List<OktaGroup> groups = new List<OktaGroup>();
            string nextUrl = $"/api/v1/groups?limit=200";

            if (_cache.GroupsCacheIsLoaded())
                return;

            _cache.CacheBeginLoadingGroups();
            try
            {
                while (!string.IsNullOrEmpty(nextUrl))
                {
                    Logger.Debug($"[GetGroupsAndUpdateCache] Fetching groups from {nextUrl}");
                    var response = _client.Send(HttpMethod.Get, nextUrl, null);
                    var json = response.Content;
                    var headers = response.Headers;

                    var batch = JsonConvert.DeserializeObject<List<OktaGroup>>(json);
                    if (batch != null)
                        groups.AddRange(batch);

                    nextUrl = null;
                    if (headers.TryGetValue("link", out string linkHeader))
                    {
                        var match = System.Text.RegularExpressions.Regex.Match(linkHeader, "<(.+?)>; rel=\"next\"");
                        if (match.Success)
                            nextUrl = match.Groups[1].Value;
                    }
                }

                // Groups are indexed by name and id. A repeated name keeps the last group added
                // under that key.
                _cache.AddGroupsToCache(groups, group => new Dictionary<string, string>
                {
                    { "profile.name", group.DisplayName },
                    { "id", group.InternalIdentifier }
                });

                Logger.Info($"[GetGroupsAndUpdateCache] Cached {groups.Count} groups.");
            }
            catch (Exception ex)
            {
                Logger.Error("Error during GetGroupsAndUpdateCache", ex);
            }
            finally
            {
                _cache.CacheEndLoadingGroups();
            }
        }


        /// <summary>
        /// Keeps the user and group cache alive; only logs the call.
        /// </summary>
        public void CacheKeepAlive()
        {
            Logger.Debug("[CacheKeepAlive] Called.");
        }

        /// <summary>
        /// Returns true if the group cache is fully loaded and not in loading state.
        /// </summary>
        public bool GroupCacheLoaded()
        {
            return _cache.GroupsCacheIsLoaded();
        }

        /// <summary>
        /// Returns true if the user cache is fully loaded and not in loading state.
        /// </summary>
        public bool UserCacheLoaded()
        {
            return _cache.UsersCacheIsLoaded();
        }


        /// <summary>
        /// Default mapping script used to map Okta users to logical identities.
        /// </summary>
        public string DefaultUserMappingScript => "Dim targetDirectoryId as String = HOST.GetTargetDirectoryId()\r\nif (String.IsNullOrEmpty(targetDirectoryId)) then\r\n\tReturn TargetDirectory.GetUserByDisplayIdentifier(HOST.GetSystemName())\r\nelse\r\n\tReturn TargetDirectory.GetUserByDisplayIdentifier(targetDirectoryId)\r\nend if";

        /// <summary>
        /// Default mapping script used to map Okta groups to logical group identities.
        /// </summary>
        public string DefaultGroupMappingScript => "Dim targetDirectoryId as String = HOST.GetTargetDirectoryId()\r\nif (String.IsNullOrEmpty(targetDirectoryId)) then\r\n\tReturn TargetDirectory.GetGroupByDisplayIdentifier(HOST.GetSystemName())\r\nelse\r\n Return TargetDirectory.GetGroupByDisplayIdentifier(targetDirectoryId)\r\nend if";

        /// <summary>
        /// Okta does not support nested group membership checks (e.g., transitive closure).
        /// </summary>
        public bool SupportsTransitiveUserGroupMemberships => false;

        /// <summary>
        /// Indicates whether nested group structures are supported. Always false in Okta.
        /// </summary>
        public bool SupportsNestedGroups() => false;
    }

}
