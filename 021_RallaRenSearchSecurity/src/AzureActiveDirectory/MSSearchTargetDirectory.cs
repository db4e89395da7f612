/*
 * Mirrors group mappings into the external groups of a Microsoft Graph external connection, and
 * hands identifiers without the group prefix to the base AAD directory. The constructor only
 * checks that the connection has exactly one content. The Graph connection and search schema are
 * set up later by Initialize, which the Graph operations call first and which returns early once
 * its flag is set. Group and member writes go through the shared static HttpClient via
 * SendWithRetries, and the returned status code decides whether a call succeeds, is tolerated with
 * a log entry, or throws. Group lookups read the external group with a GET, while membership reads
 * come from the local group membership service.
 */
using System;
using System.Net;
using System.Collections.Generic;
using System.Net.Http;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using RallaRen.MicrosoftSearch.Common;
using RallaRen.MicrosoftSearch.Common.Models;
using RallaRen.Search.Security.Interfaces;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using DorbeRex.Search.DataAccess;
using DorbeRex.Search.Logging;
using DorbeRex.Toolkit.Common;
using static DorbeRex.Toolkit.Common.BuiltinProperties;
using DorbeRex.Toolkit.Common.TokenProvider;
using MetadataField = DorbeRex.Toolkit.Common.MetadataField;
using System.Text;

namespace RallaRen.Search.Security.AzureActiveDirectory
{
    public class MSSearchTargetDirectory : AADTargetDirectory, ITargetDirectoryWriter
    {
        /// <summary>
        /// Compile-time constant built from the private prefix plus a literal placeholder, so
        /// callers can see the prefix that IsMsSearchGroup tests for without it being public.
        /// </summary>
        public const string GROUPIDTEMPLATE = MSSearchTargetDirectory.GroupNamePrefix + "[GroupID]";

        private static readonly ILogger _logger = LogManager.GetLogger(typeof(MSSearchTargetDirectory));

        /// <summary>
        /// One client is shared by every instance and every parallel worker; each request passes it
        /// to SendWithRetries together with the token provider and a list of status codes to retry
        /// on.
        /// </summary>
        private static readonly HttpClient client = new HttpClient();

        /// <summary>
        /// Assigned only in Initialize and null before that, like _msConnection below.
        /// </summary>
        private MicrosoftSearchSchemaManager _msSchemaManager;

        /// <summary>
        /// Its Id forms the path of every direct group and member request, so each such request
        /// must run after Initialize has set it.
        /// </summary>
        private RallaRen.MicrosoftSearch.Common.Models.Connection _msConnection;

        private readonly MsSearchUtil _msSearchUtil = new MsSearchUtil();

        private bool _isInitialized = false;

        /// <summary>
        /// IsMsSearchGroup tests identifiers with StartsWith against this value; only identifiers
        /// that match are looked up through Graph.
        /// </summary>
        private const string GroupNamePrefix = "BAICHMS";

        /// <summary>
        /// Left null, along with the two services below, when the constructor gets no connection;
        /// Initialize and GetMSGroupMembers dereference them, so such an instance only serves
        /// lookups of unprefixed identifiers.
        /// </summary>
        private readonly ConnectionItem _connection;

        private readonly IDalServiceFactory _dalService;

        private readonly IGroupMembershipService _groupMembershipService;

        /// <summary>
        /// Budget for Unauthorized retries in GetJSONResponse; each retry decrements it, and when
        /// it reaches zero the next Unauthorized response is rethrown.
        /// </summary>
        private int retryCount = 5;

        public MSSearchTargetDirectory(string tenant, string clientSecret, string clientId, List<string> customPropertiesToLoad, string authorityEndpoint, string graphEndpoint, ConnectionItem connection, IDalServiceFactory dalService) : base(tenant, clientSecret, clientId, customPropertiesToLoad, authorityEndpoint, graphEndpoint)
        {
            // only trying to initialize the connection if there is a content
            if(connection == null)
            {
                // The fields stay unassigned here; only the prefix-free base-class paths work
                // without a connection.
                return;
            }

            // The contents are checked at construction, so a misconfigured connection fails at
            // once rather than at the first group write.
            var contents = dalService.GetContentService().GetByConnection(connection.Id);
            if (!contents.Any())
            {
                throw new Exception(
                    $"Microsoft Search Target Directory requires a content to be created for connection: {connection.Title}");
            }

            // Exactly one content is required because Initialize builds the Graph connection and
            // schema from First() of this same query.
            if (contents.Count() != 1)
            {
                throw new Exception(
                    $"Microsoft Search Target Directory requires a single content to be created for connection: {connection.Title}. Multiple contents connected to the same connection is not a supported configuration for Microsoft Search Target Directory.");
            }

            // Assigned only after both checks pass, so a constructed instance with a connection
            // always has these three services.
            this._dalService = dalService;
            this._connection = connection;
            this._groupMembershipService = dalService.GetGroupMembershipService();
        }

        /// <summary>
        /// Collects the content's own metadata properties, adds those of every mapped dataset, maps
        /// them to MetadataField, then appends each default definition whose name is not already
        /// taken.
        /// </summary>
        private List<MetadataField> GetContentMetadata(IDalServiceFactory dalService, ContentItem contentSourceItem)
        {
            var contentSourceMetadataPropertyService = dalService.GetContentSourceMetadataPropertyService();
            // Each content metadata item is cast to MetadataItem so it can be unioned with the
            // dataset items below.
            var properties = contentSourceMetadataPropertyService.GetAllContentMetadataByContent(contentSourceItem.Id).Select(x => (MetadataItem)x).ToList();

            if (contentSourceItem.DatasetMappings != null && contentSourceItem.DatasetMappings.Any())
            {
                var datasetMetadataPropertyService = dalService.GetDatasetMetadataPropertyService();
                foreach (var datasetmap in contentSourceItem.DatasetMappings)
                {
                    // Union drops items that are equal under the element type's own equality, and
                    // the list is rebuilt after each dataset mapping.
                    properties = properties.Union(datasetMetadataPropertyService.GetAllMetadataByDatasetId(datasetmap.DatasetId)).ToList();
                }
            }
            var mappedProperties = properties
                .Select(prop => new MetadataField
                {
                    Name = prop.Title,
                    Type = prop.DataTypeString,
                    IsMultiValue = prop.IsMultiValued,
                    IsActive = prop.IsActive,
                    IsRefinable = prop.IsRefinable,
                    IsRetrievable = prop.IsRetrievable,
                    IsSearchable = prop.IsSearchable,
                    IsSortable = prop.IsSortable,
                    FullTextIndex = prop.IsFullTextIndex,
                    ExactMatch = prop.IsExactMatch
                })
                .ToList();

            // Names are lowercased so the check below ignores case: if the content defines
            // "title", a default field named "Title" is skipped and the content's definition wins.
            var propertyNames = mappedProperties.Select(m => m.Name.ToLower()).ToList();
            //Add default metadata definitions to the mapped properties. This guarantees that the default metadata defentions get registerered
            foreach (var defaultField in GetDefaultMetadata())
            {
                if (!propertyNames.Contains(defaultField.Name.ToLower()))
                    mappedProperties.Add(defaultField);
            }
            return mappedProperties;
        }

        /// <summary>
        /// Builds the default fields from the two statically imported definition sets; IsSortable
        /// is not set here, so these fields keep its default value.
        /// </summary>
        private List<MetadataField> GetDefaultMetadata()
        {
            return PropertyDefinitions.Union(ContentSpecificPropertyDefinitions).Select(prop => new MetadataField
            {
                Name = prop.PrefixedName, //This is important as this method is used for initializing fixed semantic labels
                Type = prop.TypeText,
                IsMultiValue = prop.IsMultiValue,
                IsActive = prop.IsActive,
                ExactMatch = prop.IsExactMatch,
                FullTextIndex = prop.IsFullTextIndex,
                IsRefinable = prop.IsRefinable,
                IsRetrievable = prop.IsRetrievable,
                IsSearchable = prop.IsSearchable
            }).ToList();
        }


        /*
         * ITargetDirectoryWriter members
         */

        public IGroup CreateGroup(GroupMappingItem group)
        {
            // Must run before anything else because CreateGroupImpl builds its URL from
            // _msConnection.
            Initialize();

            var groupId = _msSearchUtil.PrelucrateGroupId(group.SourceId);

            _logger.Debug($"[CreateGroup] Creating group in MS Search Directory. Id: '{groupId}'. Name: '{group.AdAccount}'.");

            // The display name is the first 64 characters of the raw SourceId when it is longer
            // than 64, and the processed groupId otherwise; for example, a 70-character SourceId
            // gives its first 64 characters, while a 20-character one gives the processed id.
            var groupName = group.SourceId.Length > 64 ? group.SourceId.Substring(0, 64) : groupId;

            CreateGroupImpl(groupId, groupName);
            // The third argument is true whenever the mapping status is anything other than Valid,
            // in the same position where the other factories pass the inverse of IsActive.
            var groupAD = new AADGroup(groupId, group.AdAccount, group.Status != GroupMappingStatus.Valid);


            return groupAD;
        }

        public void DeleteGroup(GroupMappingItem group)
        {
            // Initialize comes first because both the lookup and the delete below need
            // _msConnection.
            Initialize();
            var groupId = _msSearchUtil.PrelucrateGroupId(group.SourceId);

            // The lookup uses AdAccount; only when it starts with the prefix does it query Graph,
            // otherwise the base directory answers.
            var grp = GetGroupByDisplayIdentifier(group.AdAccount);
            if(grp != null)
            {
                _logger.Debug($"[DeleteGroup] Creating group in MS Search Directory. Id: '{groupId}'. Name: '{group.AdAccount}'.");

                // Deletes by the processed SourceId rather than by the id of the group found
                // above, so both must name the same external group.
                DeleteGroup(groupId);
            }
            else
            {
                // A missing group is only logged as a warning, so deleting a group that is already
                // gone does not fail the caller.
                _logger.Warn("[DeleteGroup]Group: " + group.AdAccount + " " + group.Title + " does not exist in Target");
            }

        }

        public void AddGroupMembers(IGroup group, List<IIdentity> members)
        {
            // An empty list returns before Initialize, so a no-op never triggers connection or
            // schema setup.
            if (members.Count == 0)
                return;

            // Setup runs once on this thread before the parallel loop, so the workers find
            // _msConnection already assigned.
            Initialize();

            _logger.Info($"[{nameof(AddGroupMembers)}] Adding group members for group '{group.InternalIdentifier}'. Members count = {members.Count}");
            var stopwatch = Stopwatch.StartNew();
            // A worker that throws makes Parallel.ForEach end with an AggregateException, and the
            // completion log below is then skipped.
            Parallel.ForEach(members,
                new ParallelOptions() { MaxDegreeOfParallelism = this._msSearchUtil.MaxThreadCount },
                    member => AddMemberToGroup(group, member));

            _logger.Info($"[{nameof(AddGroupMembers)}] Completed. Adding group members for group '{group.InternalIdentifier}'. Members count = {members.Count}. Elapsed:{stopwatch.Elapsed}");
        }

        public void RemoveGroupMembers(IGroup group, List<IIdentity> members)
        {
            if (members.Count == 0)
                return;

            // As in AddGroupMembers, setup finishes before the workers start.
            Initialize();

            _logger.Info($"[{nameof(RemoveGroupMembers)}] Removing group members for group '{group.InternalIdentifier}'. Members count = {members.Count}");
            var stopwatch = Stopwatch.StartNew();
            // Up to MaxThreadCount DELETE requests run at once; a worker that throws ends the loop
            // with an AggregateException.
            Parallel.ForEach(members,
                new ParallelOptions() { MaxDegreeOfParallelism = this._msSearchUtil.MaxThreadCount },
                member => RemoveMemberFromGroup(group, member));

            _logger.Info($"[{nameof(RemoveGroupMembers)}] Completed. Removing group members for group '{group.InternalIdentifier}'. Members count = {members.Count}. Elapsed:{stopwatch.Elapsed}");
        }

        public override IGroup GetGroupByDisplayIdentifier(string displayIdentifier)
        {
            // Prefixed identifiers go to the external group endpoint; a null or empty identifier
            // fails this test and is passed to the base directory.
            if (IsMsSearchGroup(displayIdentifier))
            {
                Initialize();
                return GetMSGroupByIdentifier(displayIdentifier);
            }

            return base.GetGroupByDisplayIdentifier(displayIdentifier);
        }

        public override IGroup GetGroupByInternalIdentifier(string internalIdentifier)
        {
            if (IsMsSearchGroup(internalIdentifier))
            {
                Initialize();
                return GetMSGroupByIdentifier(internalIdentifier);
            }

            return base.GetGroupByInternalIdentifier(internalIdentifier);
        }

        public override IGroup GetGroupByInternalIdentifier(GroupMappingItem groupMappingItem)
        {
            // Built only from the stored mapping, with no remote call; ADSid becomes the internal
            // id and an inactive mapping gives true for the third argument.
            var groupAD = new AADGroup(groupMappingItem.ADSid, groupMappingItem.AdAccount, !groupMappingItem.IsActive);
            return groupAD;
        }

        public override IUser GetUserByInternalIdentifier(UserMappingItem userMappingItem)
        {
            // AdAccount fills both name slots and the next two values are empty strings; an
            // inactive mapping gives true for the final flag.
            var userAD = new AADUser(userMappingItem.AdSid, userMappingItem.AdAccount, userMappingItem.AdAccount, "", "", !userMappingItem.IsActive);
            return userAD;
        }

        public IUser GetUserByInternalIdentifier(GroupUser groupUser)
        {
            // Every user built from a GroupUser row gets true for the final flag, whatever the row
            // holds.
            var userAD = new AADUser(groupUser.AdSid, groupUser.AdAccount, groupUser.AdAccount, "", "", true);
            return userAD;
        }

        public IGroup GetGroupByInternalIdentifier(GroupGroup groupGroup)
        {
            // Like the user overload above, every group built from a GroupGroup row gets true for
            // the final flag.
            var groupAD = new AADGroup(groupGroup.AdSid, groupGroup.AdAccount, true);
            return groupAD;
        }

        public override IEnumerable<IIdentity> GetGroupMembers(IGroup group)
        {
            // Only prefixed groups read memberships from the local service; a null group fails the
            // check and reaches the base implementation.
            if (IsMsSearchGroup(group))
            {
                return GetMSGroupMembers(group);
            }

            return base.GetGroupMembers(group);
        }

        public string BuildDynamicGroupName(int connectionId, string connectionTitle, string groupId, string groupName)
        {
            // Only groupId affects the result; the connection id, title and group name are
            // ignored, so equal groupIds always give equal names.
            return _msSearchUtil.PrelucrateGroupId(groupId);
        }

        /*
         * Private members
         */

        private ITokenProvider TokenProvider
        {
            get
            {
                // Each read of this property calls GetTokenProvider again, and each request below
                // reads it when it is sent.
                return GetTokenProvider();
            }
        }

        private string GraphBaseUrl
        {
            get
            {
                // Built from the base class's _graphEndpoint and passed to the connection and
                // schema managers; the direct group and member requests below use a fixed Graph
                // host instead.
                string baseUrl = $"{this._graphEndpoint}/v1.0/external";
                _logger.Debug($"[GraphEndpoint] Graph url: {baseUrl}");
                return baseUrl;
            }
        }

        private void Initialize()
        {
            // Later calls return here, so setup happens once per instance unless it throws.
            if (this._isInitialized)
                return;

            // The contents are queried again; the constructor's check made sure that exactly one
            // existed at construction time.
            var contentSourceItem = this._dalService.GetContentService().GetByConnection(this._connection.Id);
            var contentSource = contentSourceItem.First();
            // The connection is ensured from the content's TargetIndex; null target parameters
            // yield a null description and null resolvers, while parameters of another type fail
            // the direct cast.
            this._msConnection = new MicrosoftSearchConnectionManager(TokenProvider.GetAccessToken(false), GraphBaseUrl).EnsureConnection(
                contentSource.TargetIndex,
                ((MicrosoftSearchSpecificContentParameters)contentSource.TargetSpecificParameters)?.Description,
                ((MicrosoftSearchSpecificContentParameters)contentSource.TargetSpecificParameters)?.UrlToItemResolvers);

            this._msSchemaManager = new MicrosoftSearchSchemaManager(this._msConnection, TokenProvider.GetAccessToken(false), GraphBaseUrl);

            // The content's metadata, with defaults filled in, is filtered by the schema manager
            // before being translated into the schema that is ensured.
            var metadataFields = this._msSchemaManager.FilterMetadata(GetContentMetadata(_dalService, contentSourceItem.First()));
            this._msSchemaManager.EnsureSearchSchema(SchemaTranslator.TranslateToSearchSchema(metadataFields.ToArray()), 600);

            // The flag is set only after the connection and schema calls succeed, so a failure
            // makes the next call run the whole setup again.
            this._isInitialized = true;
        }

        private void CreateGroupImpl(string groupId, string groupName)
        {
            var stopwatch = Stopwatch.StartNew();
            try
            {
                // Create group payload
                var payload = new Dictionary<string, string>
                {
                    {"id", groupId },
                    {"displayName", groupName},
                    {"description", "RallaRen Group"}
                };
                
                var postUrl = $"https://graph.microsoft.com/v1.0/external/connections/{this._msConnection.Id}/groups";
                _logger.Debug($"[CreateGroupImpl] Making POST request. Url: {postUrl}. Payload: {JsonConvert.SerializeObject(payload)}.");
                // Up to five attempts; NotFound is among the retried codes here. The lambda builds
                // a new StringContent for each attempt so that every retry sends its own request
                // body.
                var response = client.SendWithRetries(
                    httpClient => {
                        var stringContent = new StringContent(JsonConvert.SerializeObject(payload), System.Text.Encoding.UTF8, "application/json");
                        return httpClient.PostAsync(postUrl, stringContent).GetAwaiter().GetResult();
                    }, TokenProvider, 5, 
                    new[] { HttpStatusCode.NotFound, HttpStatusCode.Unauthorized, HttpStatusCode.GatewayTimeout, HttpStatusCode.RequestTimeout, HttpStatusCode.InternalServerError, HttpStatusCode.ServiceUnavailable });
                stopwatch.Stop();

                // Created is the only status that counts as a fresh success.
                if (response.StatusCode == HttpStatusCode.Created)
                {
                    _logger.Debug($"[CreateGroupImpl] Group created successfully in {stopwatch.ElapsedMilliseconds}ms. Id: '{groupId}', Name: '{groupName}'.");
                }
                else if (response.StatusCode == HttpStatusCode.Conflict)
                {
                    // Conflict means the id is already taken, so the existing group is deleted and
                    // creation runs again, leaving the new display name on the id.
                    _logger.Info($"[CreateGroupImpl] Group already exists. Id: '{groupId}', Name: '{groupName}'. Deleting and recreating the group...");
                    DeleteGroup(groupId);
                    CreateGroupImpl(groupId, groupName);
                }
                else if (response.StatusCode == HttpStatusCode.NotFound)
                {
                    // A NotFound that remains after the retries is logged at Debug and not thrown,
                    // so the caller still gets an AADGroup back.
                    _logger.Debug($"[CreateGroupImpl] Group creation not Found in {stopwatch.ElapsedMilliseconds}ms. Id: '{groupId}', Name: '{groupName}'.");
                }
                else
                {
                    // For any other status the body is read as an ErrorResponse and its text goes
                    // into the thrown message.
                    var errorResponse = TranslateResponseToModelObject<ErrorResponse>(response);
                    var message = $"[CreateGroupImpl] StatusCode:{response.StatusCode} Group creation failed. Id: '{groupId}', Name: '{groupName}'. {errorResponse.ErrorString}";
                    _logger.Error(message);
                    throw new Exception(message);
                }
            }
            catch (Exception ex)
            {
                // The catch logs and rethrows with throw, which keeps the original stack trace;
                // errors from the branch above are logged twice.
                _logger.Error($"[CreateGroupImpl] An error occurred while creating the group. Id: '{groupId}', Name: '{groupName}'. Exception: {ex}");
                throw;
            }
        }

        private void DeleteGroup(string id)
        {
            Stopwatch swatch = Stopwatch.StartNew();
            var deleteUrl = $"https://graph.microsoft.com/v1.0/external/connections/{this._msConnection.Id}/groups/{id}";
            _logger.Debug($"[DeleteGroup] Deleting group in MS Search Directory. GroupId: '{id}'. Delete url: '{deleteUrl}'.");

            try
            {
                // Only two attempts here; the retried codes include NotFound.
                var response = client.SendWithRetries(httpClient =>
                {
                    return httpClient.DeleteAsync(deleteUrl).GetAwaiter().GetResult();
                },
                TokenProvider, 2, 
                new[] { HttpStatusCode.NotFound, HttpStatusCode.Unauthorized, HttpStatusCode.GatewayTimeout, HttpStatusCode.RequestTimeout, HttpStatusCode.InternalServerError, HttpStatusCode.ServiceUnavailable });

                swatch.Stop(); 
                // NoContent and NotFound both count as success, so deleting a group that no longer
                // exists completes without error.
                if (response.StatusCode == HttpStatusCode.NoContent || response.StatusCode == HttpStatusCode.NotFound)
                {
                    _logger.Debug($"[DeleteGroup] Group deleted successfully in {swatch.ElapsedMilliseconds}ms. Id: '{id}'.");
                }
                else
                {
                    // Any other status throws with the parsed error text; the catch below logs it
                    // again and rethrows.
                    var errorResponse = TranslateResponseToModelObject<ErrorResponse>(response);
                    var message = $"[DeleteGroup] StatusCode:{response.StatusCode} Group deletion failed. Id: '{id}'. {errorResponse.ErrorString}";
                    _logger.Error(message);
                    throw new Exception(message);
                }
            }
            catch (Exception ex)
            {
                _logger.Error($"[DeleteGroup] An error occurred while deleting the group. Id: '{id}'. Exception: {ex}");
                throw;
            }
        }

        private void AddMemberToGroup(IGroup group, IIdentity member)
        {
            Stopwatch swatch = Stopwatch.StartNew();
            var methodName = "[AddMemberToGroup]";
            _logger.Debug($"{methodName} Adding member '{member.DisplayIdentifier}' to group '{group.DisplayIdentifier}'.");
            
            // Add member payload
            var payload = new Dictionary<string, string>
            {
                {"id", member.InternalIdentifier },
                {"type", _msSearchUtil.GetGraphAclType(member)}
            };

            // The group segment is the internal identifier with non-alphanumeric characters
            // removed; it must equal the id the group was created with, or the request targets
            // another group.
            var postUrl = $"https://graph.microsoft.com/v1.0/external/connections/{this._msConnection.Id}/groups/{_msSearchUtil.RemoveNonAlphanumericCharacters(group.InternalIdentifier)}/members";

            _logger.Debug($"{methodName} Making POST request. Url: {postUrl}. Payload: {JsonConvert.SerializeObject(payload)}.");
            // NotFound is missing from this retry list, so a NotFound response comes back after
            // the first attempt.
            var response = client.SendWithRetries(
                httpClient => {
                    var stringContent = new StringContent(JsonConvert.SerializeObject(payload), Encoding.UTF8, "application/json");
                    return httpClient.PostAsync(postUrl, stringContent).GetAwaiter().GetResult();
                }, 
                TokenProvider, 5,
                new[] { HttpStatusCode.Unauthorized, HttpStatusCode.GatewayTimeout, HttpStatusCode.RequestTimeout, HttpStatusCode.InternalServerError, HttpStatusCode.ServiceUnavailable });

            if (response.StatusCode == HttpStatusCode.Created)
            {
                _logger.Debug($"{methodName} Member '{member.InternalIdentifier} - {member.DisplayIdentifier}' successfully added to group '{group.DisplayIdentifier}' in {swatch.ElapsedMilliseconds}ms.");
            }
            else if (response.StatusCode == HttpStatusCode.Conflict)
            {
                // Conflict means the member is already in the group; a warning is logged and the
                // add still counts as done.
                _logger.Warn($"{methodName} Member '{member.InternalIdentifier} - {member.DisplayIdentifier}' already exists in group '{group.DisplayIdentifier}'.");
                // Member already there, it's all good
            }
            else if (response.StatusCode == HttpStatusCode.NotFound)
            {
                // NotFound is only warned about, so one missing group or member does not stop the
                // parallel batch.
                _logger.Warn($"{methodName} Member '{member.InternalIdentifier} - {member.DisplayIdentifier}' not found group '{group.DisplayIdentifier}'.");
            }
            else
            {
                // Only other statuses throw, which ends the AddGroupMembers loop with an
                // AggregateException.
                var errorResponse = TranslateResponseToModelObject<ErrorResponse>(response);
                var message = $"{methodName} StatusCode:{response.StatusCode} Member addition failed for member '{member.DisplayIdentifier}' and group '{group.DisplayIdentifier}'. {errorResponse.ErrorString}";
                _logger.Error(message);
                throw new Exception(message);
            }
        }

        private void RemoveMemberFromGroup(IGroup group, IIdentity member)
        {
            Stopwatch swatch = Stopwatch.StartNew();
            var methodName = "[RemoveMemberFromGroup]";
            _logger.Debug($"{methodName} Removing member '{member.DisplayIdentifier}' from group '{group.DisplayIdentifier}'.");

            // Delete the member
            var deleteUrl = $"https://graph.microsoft.com/v1.0/external/connections/{this._msConnection.Id}/groups/{_msSearchUtil.RemoveNonAlphanumericCharacters(group.InternalIdentifier)}/members/{member.InternalIdentifier}";
            // Two attempts, with NotFound not retried, so a member that is already gone returns at
            // once.
            var response = client.SendWithRetries(
                httpClient =>
                {
                    return httpClient.DeleteAsync(deleteUrl).GetAwaiter().GetResult();
                },
                TokenProvider, 2,
                new[] { HttpStatusCode.Unauthorized, HttpStatusCode.GatewayTimeout, HttpStatusCode.RequestTimeout, HttpStatusCode.InternalServerError, HttpStatusCode.ServiceUnavailable });

            // NotFound counts as removed, so removing a member twice does not fail.
            if (response.StatusCode == HttpStatusCode.NoContent || response.StatusCode == HttpStatusCode.NotFound)
            {
                _logger.Debug($"{methodName} Group member deleted successfully in {swatch.ElapsedMilliseconds}ms. Id: '{member.InternalIdentifier}'.");
            }
            else
            {
                // Any other status throws with the parsed error text and ends the parallel loop of
                // the caller.
                var errorResponse = TranslateResponseToModelObject<ErrorResponse>(response);
                var message = $"{methodName} StatusCode:{response.StatusCode} Group member deletion failed. Id: '{member.InternalIdentifier}'. {errorResponse.ErrorString}";
                _logger.Error(message);
                throw new Exception(message);
            }
        }

        /*
         * Only pulling local memberships
         */
        private IEnumerable<IIdentity> GetMSGroupMembers(IGroup group)
        {
            List<IIdentity> groupMembers = new List<IIdentity>();

            //Loading group memberships from target
            var subgroups = this._groupMembershipService.GetGroupsByAdAccount(_connection.Id, group.InternalIdentifier);
            // Both queries take the connection id and the group's internal identifier, so only
            // memberships recorded for this connection are returned.
            var userMemberships = this._groupMembershipService.GetUsersByAdAccount(_connection.Id, group.InternalIdentifier);

            foreach (var subgroup in subgroups)
            {
                // The cast through object compiles whatever type the service returns, and throws
                // InvalidCastException at runtime if an item is not a GroupGroup.
                groupMembers.Add(GetGroupByInternalIdentifier((GroupGroup)((object)subgroup)));
            }

            // Users are added after all subgroups, and each one gets true for its final flag from
            // the GroupUser factory.
            foreach (var userMembership in userMemberships)
            {
                groupMembers.Add(GetUserByInternalIdentifier((GroupUser)((object)userMembership)));
            }

            return groupMembers;
        }

        private bool IsMsSearchGroup(IGroup group)
        {
            // A null group or an empty id gives false, so GetGroupMembers falls back to the base
            // class.
            if(group == null || string.IsNullOrEmpty(group.InternalIdentifier))
            {
                _logger.Warn("[IsMsSearchGroup] Group object or group id is null.");
                return false;
            }

            // Only the prefix decides whether the group is handled here.
            return group.InternalIdentifier.StartsWith(GroupNamePrefix);
        }

        private bool IsMsSearchGroup(string displayIdentifier)
        {
            if (string.IsNullOrEmpty(displayIdentifier))
            {
                _logger.Warn($"[IsMsSearchGroup] Group display identifier is empty or null");
                return false;
            }

            return displayIdentifier.StartsWith(GroupNamePrefix);
        }

        private IGroup GetMSGroupByIdentifier(string displayIdentifier)
        {
            AADGroup group = null;
            try
            {
                // Non-alphanumeric characters are removed, in the same way as the member requests
                // build their group segment.
                var formatedDisplayIdentifier = _msSearchUtil.RemoveNonAlphanumericCharacters(displayIdentifier);

                // This lookup calls the beta API, unlike the v1.0 calls used for create and
                // delete.
                var externalGroupUrl = $"https://graph.microsoft.com/beta/external/connections/{_msConnection.Id}/groups/{formatedDisplayIdentifier}";
                _logger.Debug($"GetMSGroupByIdentifier Making GET request. Url: '{externalGroupUrl}'.");

                var response = GetJSONResponse(externalGroupUrl);
                group = TranslateJObjectToAADGroup(response);
            }
            catch (Exception ex)
            {
                // Any failure, including a missing group, is logged only at Debug and leaves group
                // null; DeleteGroup reads that null as a group that does not exist.
                _logger.Debug("GetMSGroupByIdentifier" + $"Unable to Retrieve Group {displayIdentifier}", ex.Message);
            }
            return group;
        }

        /*
         * Utility functions
         */

        public static T TranslateResponseToModelObject<T>(HttpResponseMessage response) 
        {
            // Blocks on Result while reading the body, so the caller waits for the whole response
            // content.
            var result = response.Content.ReadAsStringAsync();
            return JsonConvert.DeserializeObject<T>(result.Result);
        }

        private JObject GetJSONResponse(string url)
        {
            // Uses HttpWebRequest with its own bearer header rather than the shared client and
            // SendWithRetries, so retries are handled in the catch block below.
            HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(url);
            webRequest.Method = "GET";
            // The token is read again on each call, so the recursive retry below sends whatever
            // token the provider returns at that time.
            webRequest.Headers.Add("Authorization", "Bearer " + TokenProvider.GetAccessToken(false));
            _logger.Debug("[GetJSONResponse] Making Get request to: '{0}' ", url);
            try
            {
                using (var httpResponse = (HttpWebResponse)webRequest.GetResponse())
                {
                    // Only 200 is accepted; any other status that does not raise a WebException,
                    // such as 204, throws below.
                    if (httpResponse.StatusCode == HttpStatusCode.OK)
                    {
                        using (var streamReader = new System.IO.StreamReader(httpResponse.GetResponseStream()))
                        {
                            var result = streamReader.ReadToEnd();
                            streamReader.Close();
                            return (JObject)JsonConvert.DeserializeObject(result);
                        }
                    }
                    else
                    {
                        throw new Exception($"[GetJSONResponse] Request failed. Error code: {httpResponse.StatusCode}. Description: {httpResponse.StatusDescription}.");
                    }
                }
            }
            catch(WebException ex)
            {
                using (var response = ex.Response)
                {
                    var webResponse = (HttpWebResponse)response;
                    // A WebException without a response, such as a connection failure, is rethrown
                    // unchanged.
                    if (webResponse == null)
                    {
                        throw;
                    }

                    if (webResponse.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        // With the starting budget of 5, five Unauthorized responses are retried;
                        // the sixth finds the counter at zero and rethrows.
                        if(retryCount == 0) {
                            _logger.Error("[GetJSONResponse] Tried 5 times and failed to execute the request - won't retry any more.");
                            throw;
                        }
                        _logger.Trace($"[GetJSONResponse] Error code: {webResponse.StatusCode}. Description: {webResponse.StatusDescription}. Refreshing access token...");
                        retryCount--;
                        // Need to refresh authentication token - try to execute the request again
                        return GetJSONResponse(url);
                    }

                    // For other error statuses the body is read only so that it can be logged; the
                    // original exception is then rethrown.
                    using (System.IO.Stream data = response.GetResponseStream())
                    using (var reader = new System.IO.StreamReader(data))
                    {
                        string errorMessage = reader.ReadToEnd();
                        _logger.Error($"[GetJSONResponse] An error occured while getting the response. Error code: {webResponse.StatusCode}. Description: {webResponse.StatusDescription}. Response {errorMessage}");
                    }
                    throw;
                }
            }
        }


        private AADGroup TranslateJObjectToAADGroup(JObject jObject)
        {
            Stopwatch swatch = Stopwatch.StartNew();
            
            // Keys are matched case-insensitively, so "ID" or "DisplayName" in the JSON also
            // match.
            var id = jObject.GetValue("id", StringComparison.OrdinalIgnoreCase).Value<string>();
            var name = jObject.GetValue("displayName", StringComparison.OrdinalIgnoreCase).Value<string>();

            // Groups read from Graph always get false for the third argument, unlike the groups
            // built from stored membership rows.
            AADGroup group = new AADGroup(id, name, false);

            _logger.Trace($"[TranslateJObjectToAADGroup] Finished translating jObject to AADGroup '{group.DisplayIdentifier}' in {swatch.ElapsedMilliseconds}ms.");

            return group;
        }
    }
}
