using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using ConfidentialClientApplicationBuilder = Microsoft.Identity.Client.ConfidentialClientApplicationBuilder;
using Microsoft.Kiota.Abstractions.Authentication;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RallaRen.Search.Security.Interfaces;
using DorbeRex.Search.DataAccess;
using DorbeRex.Search.Logging;
using DorbeRex.Toolkit.Common.TokenProvider;

namespace RallaRen.Search.Security.AzureActiveDirectory
{
    /// <summary>
    /// Azure Active Directory target directory: reads users and groups through the graph v1.0 API
    /// with an application's client secret. Users and groups may be loaded into the process-wide
    /// memory cache, which then answers lookups by id, name, mail, on-premises SID and the custom
    /// properties to load.
    /// </summary>
    public class AADTargetDirectory : ITargetDirectoryReader
    {
        private const string PublicLoginUrl = "https://login.microsoftonline.com";
        private const string PublicGraphUrl = "https://graph.microsoft.com";
        private const string UserProperties = "id,displayName,userPrincipalName,mail,onPremisesSecurityIdentifier,accountEnabled";
        private const string GroupProperties = "id,displayName,mail,onPremisesSecurityIdentifier";

        private static readonly ILogger _logger = LogManager.GetLogger(typeof(AADTargetDirectory));
        private static readonly HttpClient _client = new HttpClient();

        protected readonly string _graphEndpoint;
        private readonly string _tenant;
        private readonly string _clientSecret;
        private readonly string _clientId;
        private readonly string _authorityEndpoint;
        private readonly List<string> _customPropertiesToLoad;
        private readonly TargetDirectoryMemoryCache _cache;

        /// <param name="tenant">Tenant id or domain.</param>
        /// <param name="clientSecret">Client secret of the application.</param>
        /// <param name="clientId">Application (client) id.</param>
        /// <param name="customPropertiesToLoad">Further user properties to read and to index in the cache.</param>
        /// <param name="authorityEndpoint">Login endpoint; empty means the public cloud's.</param>
        /// <param name="graphEndpoint">Graph endpoint; empty means the public cloud's.</param>
        public AADTargetDirectory(string tenant, string clientSecret, string clientId, List<string> customPropertiesToLoad, string authorityEndpoint, string graphEndpoint)
        {
            if (string.IsNullOrEmpty(tenant))
                throw new ApplicationException("Azure Active Directory tenant must be set, it can't be empty.");
            if (string.IsNullOrEmpty(clientId) || string.IsNullOrEmpty(clientSecret))
                throw new ApplicationException("Client id and client secret can't be empty.");

            _tenant = tenant;
            _clientSecret = clientSecret;
            _clientId = clientId;
            _customPropertiesToLoad = (customPropertiesToLoad ?? new List<string>()).Where(p => !string.IsNullOrEmpty(p)).ToList();
            _authorityEndpoint = string.IsNullOrEmpty(authorityEndpoint) ? PublicLoginUrl : authorityEndpoint.Trim().TrimEnd('/');
            _graphEndpoint = string.IsNullOrEmpty(graphEndpoint) ? PublicGraphUrl : graphEndpoint.Trim().TrimEnd('/');
            _cache = new TargetDirectoryMemoryCache(clientId, clientSecret, tenant);
        }

        /// <summary>
        /// Token provider for the graph, with the directory's application credentials.
        /// </summary>
        protected ITokenProvider GetTokenProvider()
        {
            return new DirectoryTokenProvider(this);
        }

        /// <summary>
        /// An application token for the graph, kept in the memory cache until it expires. Instance
        /// discovery asks the public cloud's login about the authority, so a configured authority
        /// endpoint of another cloud is used as it is given.
        /// </summary>
        private string GetAccessToken(bool forceReauthentication)
        {
            if (forceReauthentication)
                _cache.RemoveAADAuthResultFromCache();

            var result = _cache.GetAADAuthResultFromCache();
            if (result == null)
            {
                var builder = ConfidentialClientApplicationBuilder.Create(_clientId).WithClientSecret(_clientSecret).WithAuthority(_authorityEndpoint + "/" + _tenant);
                if (_authorityEndpoint != PublicLoginUrl)
                    builder = builder.WithInstanceDiscovery(false);
                result = builder.Build().AcquireTokenForClient(new[] { _graphEndpoint + "/.default" }).ExecuteAsync().ConfigureAwait(false).GetAwaiter().GetResult();
                _cache.AddAADAuthResultToCache(result);
            }
            return result.AccessToken;
        }

        private class DirectoryTokenProvider : ITokenProvider
        {
            private readonly AADTargetDirectory _directory;

            public DirectoryTokenProvider(AADTargetDirectory directory)
            {
                _directory = directory;
            }

            public AllowedHostsValidator AllowedHostsValidator { get; } = new AllowedHostsValidator();

            public string GetAccessToken(bool forceReauthentication = false)
            {
                return _directory.GetAccessToken(forceReauthentication);
            }

            public Task<string> GetAuthorizationTokenAsync(Uri uri, Dictionary<string, object> additionalAuthenticationContext = null, CancellationToken cancellationToken = default)
            {
                return Task.FromResult(GetAccessToken());
            }
        }

        #region ITargetDirectoryReader Members

        public string DefaultUserMappingScript => "Dim targetDirectoryId as String = HOST.GetTargetDirectoryId()\r\nif (String.IsNullOrEmpty(targetDirectoryId)) then\r\n\tReturn TargetDirectory.GetUserByDisplayIdentifier(HOST.GetSystemName())\r\nelse\r\n\tReturn TargetDirectory.GetUserByDisplayIdentifier(targetDirectoryId)\r\nend if";

        public string DefaultGroupMappingScript => "Dim targetDirectoryId as String = HOST.GetTargetDirectoryId()\r\nif (String.IsNullOrEmpty(targetDirectoryId)) then\r\n\tReturn TargetDirectory.GetGroupByDisplayIdentifier(HOST.GetSystemName())\r\nelse\r\n\tReturn TargetDirectory.GetGroupByDisplayIdentifier(targetDirectoryId)\r\nend if";

        /// <summary>
        /// The object id of the user.
        /// </summary>
        public IUser GetUserByInternalIdentifier(string internalIdentifier)
        {
            return _cache.GetEntityByAttributeFromCache<AADUser>("id", internalIdentifier)
                ?? ToUser(GetObject("users/" + Uri.EscapeDataString(internalIdentifier) + "?$select=" + SelectedUserProperties));
        }

        public virtual IUser GetUserByInternalIdentifier(UserMappingItem userMappingItem)
        {
            return GetUserByInternalIdentifier(userMappingItem.AdSid);
        }

        /// <summary>
        /// The user principal name of the user.
        /// </summary>
        public IUser GetUserByDisplayIdentifier(string displayIdentifier)
        {
            return _cache.GetEntityByAttributeFromCache<AADUser>("userPrincipalName", displayIdentifier)
                ?? ToUser(GetObject("users/" + Uri.EscapeDataString(displayIdentifier) + "?$select=" + SelectedUserProperties));
        }

        /// <summary>
        /// The first user whose property equals the value; the property must be one the graph can
        /// filter users by.
        /// </summary>
        public IUser GetUserByAttribute(string attributeName, string attributeValue)
        {
            return _cache.GetEntityByAttributeFromCache<AADUser>(attributeName, attributeValue)
                ?? ToUser(GetList("users?$filter=" + Uri.EscapeDataString(attributeName + " eq " + ODataString(attributeValue)) + "&$select=" + SelectedUserProperties, DictionaryObjectType.User).FirstOrDefault());
        }

        /// <summary>
        /// The object id of the group.
        /// </summary>
        public virtual IGroup GetGroupByInternalIdentifier(string internalIdentifier)
        {
            return _cache.GetEntityByAttributeFromCache<AADGroup>("id", internalIdentifier)
                ?? ToGroup(GetObject("groups/" + Uri.EscapeDataString(internalIdentifier) + "?$select=" + GroupProperties));
        }

        public virtual IGroup GetGroupByInternalIdentifier(GroupMappingItem groupMappingItem)
        {
            return GetGroupByInternalIdentifier(groupMappingItem.ADSid);
        }

        /// <summary>
        /// The display name of the group; the first of several groups with that name wins.
        /// </summary>
        public virtual IGroup GetGroupByDisplayIdentifier(string displayIdentifier)
        {
            return _cache.GetEntityByAttributeFromCache<AADGroup>("displayName", displayIdentifier)
                ?? ToGroup(GetList("groups?$filter=" + Uri.EscapeDataString("displayName eq " + ODataString(displayIdentifier)) + "&$select=" + GroupProperties, DictionaryObjectType.Group).FirstOrDefault());
        }

        /// <summary>
        /// The groups the user or group belongs to, directly or through nested groups.
        /// </summary>
        public IEnumerable<IGroup> GetGroupMemberships(IIdentity identity)
        {
            var path = (identity is IGroup ? "groups/" : "users/") + Uri.EscapeDataString(identity.InternalIdentifier);
            return GetList(path + "/transitiveMemberOf?$select=" + GroupProperties, DictionaryObjectType.Group).Select(ToGroup).ToList();
        }

        /// <summary>
        /// The groups the user (object id or user principal name) belongs to, directly or through
        /// nested groups.
        /// </summary>
        public IEnumerable<IGroup> GetUserGroupMemberships(string identifier)
        {
            return GetList("users/" + Uri.EscapeDataString(identifier) + "/transitiveMemberOf?$select=" + GroupProperties, DictionaryObjectType.Group).Select(ToGroup).ToList();
        }

        /// <summary>
        /// The direct members of the group: users and groups.
        /// </summary>
        public virtual IEnumerable<IIdentity> GetGroupMembers(IGroup group)
        {
            var members = GetList("groups/" + Uri.EscapeDataString(group.InternalIdentifier) + "/members?$select=" + SelectedUserProperties, DictionaryObjectType.User | DictionaryObjectType.Group);
            return members.Select(member => IsGroup(member) ? (IIdentity)ToGroup(member) : ToUser(member)).ToList();
        }

        /// <summary>
        /// The directory has no built-in group that holds every user.
        /// </summary>
        public IGroup EveryoneGroup => null;

        public IGroup AuthenticatedUsersGroup => null;

        public string GetUserDisplayName(string displayIdentifier)
        {
            // A principal name is already the display form.
            if (displayIdentifier.Contains("@"))
                return displayIdentifier;
            return GetUserByInternalIdentifier(displayIdentifier)?.DisplayIdentifier;
        }

        /// <summary>
        /// Signs in and reads the user properties of the graph; every custom property to load must
        /// be one of them.
        /// </summary>
        public TargetDirectoryValidationStatusInfo ValidateConfiguration()
        {
            try
            {
                var metadata = GetUserMetadata();
                var unknown = _customPropertiesToLoad.Where(p => !metadata.FiltrableProperties.Any(m => string.Equals(m.Name, p, StringComparison.OrdinalIgnoreCase))).ToList();
                if (unknown.Any())
                {
                    return new TargetDirectoryValidationStatusInfo
                    {
                        Status = TargetDirectoryValidationStatus.Warning,
                        ValidationMessage = "Unknown user properties to load: " + string.Join(", ", unknown)
                    };
                }
                return new TargetDirectoryValidationStatusInfo { ValidationMessage = "Successfully connected to Azure Active Directory." };
            }
            catch (Exception ex)
            {
                _logger.Error("[ValidateConfiguration] failed", ex);
                return new TargetDirectoryValidationStatusInfo { Status = TargetDirectoryValidationStatus.Error, ValidationMessage = ex.Message };
            }
        }

        #endregion

        #region Cache Maintenance

        public void GetUsersAndUpdateCache()
        {
            LoadCache<AADUser>("users?$select=" + SelectedUserProperties + "&$top=999", DictionaryObjectType.User, ToUser);
        }

        public void GetGroupsAndUpdateCache()
        {
            LoadCache<AADGroup>("groups?$select=" + GroupProperties + "&$top=999", DictionaryObjectType.Group, ToGroup);
        }

        public void CacheKeepAlive()
        {
            _cache.CacheKeepAlive<AADUser>();
            _cache.CacheKeepAlive<AADGroup>();
        }

        public bool GroupCacheLoaded()
        {
            return _cache.CacheIsLoaded<AADGroup>();
        }

        public bool UserCacheLoaded()
        {
            return _cache.CacheIsLoaded<AADUser>();
        }

        /// <summary>
        /// Reads every entity when the cache is neither loaded nor loading, and adds them in one
        /// step, so a failure part way leaves the cache as it was.
        /// </summary>
        private void LoadCache<T>(string path, DictionaryObjectType type, Func<JObject, T> translate) where T : AADIdentity
        {
            if (_cache.CacheIsLoaded<T>() || _cache.CacheIsLoading<T>())
                return;

            _cache.CacheBeginLoading<T>();
            try
            {
                var entities = GetList(path, type).Select(translate).ToList();
                _cache.AddEntitiesToCache(entities);
                _logger.Info($"[LoadCache] Cached {entities.Count} entities of type {typeof(T).Name}.");
            }
            catch (Exception ex)
            {
                _logger.Error($"[LoadCache] Loading {typeof(T).Name} failed", ex);
            }
            finally
            {
                _cache.CacheEndLoading<T>();
            }
        }

        #endregion

        public bool SupportsTransitiveUserGroupMemberships => true;

        public bool SupportsNestedGroups() => true;

        #region Graph

        private string SelectedUserProperties => string.Join(",", new[] { UserProperties }.Concat(_customPropertiesToLoad));

        private AADGraphUserMetadataInfo GetUserMetadata()
        {
            var metadata = _cache.GetUserMetadataFromCache();
            if (metadata != null)
                return metadata;

            var response = Send(_graphEndpoint + "/v1.0/$metadata");
            EnsureSuccess(response);
            var document = XDocument.Parse(response.Content.ReadAsStringAsync().GetAwaiter().GetResult());
            var userType = document.Descendants().First(e => e.Name.LocalName == "EntityType" && (string)e.Attribute("Name") == "user");
            metadata = new AADGraphUserMetadataInfo
            {
                AllProperties = userType.Elements().Where(e => e.Name.LocalName == "Property")
                    .Select(e => new Property { Name = (string)e.Attribute("Name"), Type = (string)e.Attribute("Type") }).ToList()
            };
            _cache.AddUserMetadataToCache(metadata);
            return metadata;
        }

        private HttpResponseMessage Send(string url)
        {
            return _client.SendWithRetries(client => client.GetAsync(url).GetAwaiter().GetResult(), GetTokenProvider(), 3,
                new[] { HttpStatusCode.Unauthorized, (HttpStatusCode)429, HttpStatusCode.ServiceUnavailable, HttpStatusCode.GatewayTimeout });
        }

        /// <summary>
        /// One object, or null when the graph does not know it.
        /// </summary>
        private JObject GetObject(string path)
        {
            var response = Send(_graphEndpoint + "/v1.0/" + path);
            if (response.StatusCode == HttpStatusCode.NotFound)
                return null;
            EnsureSuccess(response);
            return JObject.Parse(response.Content.ReadAsStringAsync().GetAwaiter().GetResult());
        }

        /// <summary>
        /// Every page of a collection, following @odata.nextLink, keeping the objects of the given
        /// types.
        /// </summary>
        private List<JObject> GetList(string path, DictionaryObjectType types)
        {
            var result = new List<JObject>();
            var url = _graphEndpoint + "/v1.0/" + path;
            while (url != null)
            {
                var response = Send(url);
                EnsureSuccess(response);
                var page = JObject.Parse(response.Content.ReadAsStringAsync().GetAwaiter().GetResult());
                foreach (JObject item in page["value"] ?? new JArray())
                {
                    var type = IsGroup(item) ? DictionaryObjectType.Group : IsUser(item) ? DictionaryObjectType.User : 0;
                    if ((types & type) != 0)
                        result.Add(item);
                }
                url = (string)page["@odata.nextLink"];
            }
            return result;
        }

        private static void EnsureSuccess(HttpResponseMessage response)
        {
            if (response.IsSuccessStatusCode)
                return;
            GraphException error = null;
            try { error = JsonConvert.DeserializeObject<GraphException>(response.Content.ReadAsStringAsync().GetAwaiter().GetResult()); }
            catch (JsonException) { }
            throw new ApplicationException($"Azure Active Directory request failed with status {(int)response.StatusCode}: {error?.error?.code} {error?.error?.message}");
        }

        /// <summary>
        /// Collection items name their type in @odata.type; single objects read by their own path
        /// do not, and are told apart by the principal name only users have.
        /// </summary>
        private static bool IsGroup(JObject item)
        {
            var type = (string)item["@odata.type"];
            return type != null ? type == "#microsoft.graph.group" : item["userPrincipalName"] == null;
        }

        private static bool IsUser(JObject item)
        {
            var type = (string)item["@odata.type"];
            return type != null ? type == "#microsoft.graph.user" : item["userPrincipalName"] != null;
        }

        private static string ODataString(string value)
        {
            return "'" + (value ?? string.Empty).Replace("'", "''") + "'";
        }

        private AADUser ToUser(JObject item)
        {
            if (item == null)
                return null;
            var user = new AADUser((string)item["id"], (string)item["displayName"], (string)item["userPrincipalName"], (string)item["mail"],
                (string)item["onPremisesSecurityIdentifier"], item["accountEnabled"]?.Type == JTokenType.Boolean && !(bool)item["accountEnabled"]);
            user.AdditionalAttributes = Attributes(item, new[] { "id", "userPrincipalName", "mail", "onPremisesSecurityIdentifier" }.Concat(_customPropertiesToLoad));
            return user;
        }

        private AADGroup ToGroup(JObject item)
        {
            if (item == null)
                return null;
            var group = new AADGroup((string)item["id"], (string)item["displayName"], (string)item["mail"], (string)item["onPremisesSecurityIdentifier"], false, (DateTimeOffset?)item["deletedDateTime"]);
            group.AdditionalAttributes = Attributes(item, new[] { "id", "displayName", "mail", "onPremisesSecurityIdentifier" });
            return group;
        }

        /// <summary>
        /// The values of the named properties, a collection property giving all its values.
        /// </summary>
        private static Dictionary<string, object[]> Attributes(JObject item, IEnumerable<string> names)
        {
            var attributes = new Dictionary<string, object[]>(StringComparer.OrdinalIgnoreCase);
            foreach (var name in names)
            {
                var token = item.GetValue(name, StringComparison.OrdinalIgnoreCase);
                attributes[name] = token == null || token.Type == JTokenType.Null ? null
                    : token is JArray array ? array.Select(v => (object)v.ToString()).ToArray() : new object[] { token.ToString() };
            }
            return attributes;
        }

        #endregion
    }
}
