// Stand-in for the Microsoft Graph v4 client library (Microsoft.Graph 4.x, whose Core 2.x is not
// served): the request builders, requests, pages and entities that RallaRen.Connectors.AzureBlob's
// GraphClient uses for users, groups and a group's members. Requests are real: $select and $top go
// into the query, the next page follows @odata.nextLink, errors become ServiceException.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Microsoft.Graph
{
    public class GraphServiceClient
    {
        public GraphServiceClient(IAuthenticationProvider authenticationProvider, IHttpProvider httpProvider = null)
            : this("https://graph.microsoft.com/v1.0", authenticationProvider, httpProvider)
        {
        }

        public GraphServiceClient(string baseUrl, IAuthenticationProvider authenticationProvider, IHttpProvider httpProvider = null)
        {
            BaseUrl = baseUrl.TrimEnd('/');
            AuthenticationProvider = authenticationProvider;
            HttpProvider = httpProvider ?? new HttpProvider(new HttpClientHandler(), true, new Serializer());
        }

        public string BaseUrl { get; }
        public IAuthenticationProvider AuthenticationProvider { get; }
        public IHttpProvider HttpProvider { get; }

        public GraphServiceUsersCollectionRequestBuilder Users => new GraphServiceUsersCollectionRequestBuilder(BaseUrl + "/users", this);
        public GraphServiceGroupsCollectionRequestBuilder Groups => new GraphServiceGroupsCollectionRequestBuilder(BaseUrl + "/groups", this);
    }

    public class GraphServiceUsersCollectionRequestBuilder
    {
        private readonly string _url; private readonly GraphServiceClient _client;
        public GraphServiceUsersCollectionRequestBuilder(string url, GraphServiceClient client) { _url = url; _client = client; }
        public IGraphServiceUsersCollectionRequest Request() => new GraphServiceUsersCollectionRequest(_url, _client);
    }

    public class GraphServiceGroupsCollectionRequestBuilder
    {
        private readonly string _url; private readonly GraphServiceClient _client;
        public GraphServiceGroupsCollectionRequestBuilder(string url, GraphServiceClient client) { _url = url; _client = client; }
        public IGraphServiceGroupsCollectionRequest Request() => new GraphServiceGroupsCollectionRequest(_url, _client);
        public GroupRequestBuilder this[string id] => new GroupRequestBuilder(_url + "/" + Uri.EscapeDataString(id), _client);
    }

    public class GroupRequestBuilder
    {
        private readonly string _url; private readonly GraphServiceClient _client;
        public GroupRequestBuilder(string url, GraphServiceClient client) { _url = url; _client = client; }
        public GroupMembersCollectionWithReferencesRequestBuilder Members => new GroupMembersCollectionWithReferencesRequestBuilder(_url + "/members", _client);
    }

    public class GroupMembersCollectionWithReferencesRequestBuilder
    {
        private readonly string _url; private readonly GraphServiceClient _client;
        public GroupMembersCollectionWithReferencesRequestBuilder(string url, GraphServiceClient client) { _url = url; _client = client; }
        public IGroupMembersCollectionWithReferencesRequest Request() => new GroupMembersCollectionWithReferencesRequest(_url, _client);
    }

    public interface IBaseRequest
    {
        string RequestUrl { get; }
    }

    /// <summary>A GET of one page of a collection: the URL with its query options, sent authenticated.</summary>
    public abstract class CollectionRequest<T> : IBaseRequest where T : DirectoryObject
    {
        private readonly GraphServiceClient _client;
        private readonly List<string> _options = new List<string>();

        protected CollectionRequest(string url, GraphServiceClient client)
        {
            RequestUrl = url;
            _client = client;
        }

        public string RequestUrl { get; }

        protected void AddOption(string name, string value) => _options.Add(name + "=" + Uri.EscapeDataString(value));

        protected async Task<(List<T> Items, string NextLink)> GetPageAsync()
        {
            string url = RequestUrl + (_options.Count == 0 ? "" : (RequestUrl.Contains("?") ? "&" : "?") + string.Join("&", _options));
            using (var request = new HttpRequestMessage(HttpMethod.Get, url))
            {
                await _client.AuthenticationProvider.AuthenticateRequestAsync(request);
                using (var response = await _client.HttpProvider.SendAsync(request))
                {
                    string body = await response.Content.ReadAsStringAsync();
                    if (!response.IsSuccessStatusCode)
                    {
                        var error = JObject.Parse(body)["error"]?.ToObject<Error>() ?? new Error { Code = response.StatusCode.ToString(), Message = body };
                        throw new ServiceException(error);
                    }
                    var page = JObject.Parse(body);
                    var items = page["value"].Select(item => (T)item.ToObject(DirectoryObject.TypeOf((string)item["@odata.type"], typeof(T)))).ToList();
                    return (items, (string)page["@odata.nextLink"]);
                }
            }
        }

        protected GraphServiceClient Client => _client;
    }

    public interface IGraphServiceUsersCollectionRequest : IBaseRequest
    {
        IGraphServiceUsersCollectionRequest Select(string value);
        IGraphServiceUsersCollectionRequest Top(int value);
        Task<IGraphServiceUsersCollectionPage> GetAsync();
    }

    public class GraphServiceUsersCollectionRequest : CollectionRequest<User>, IGraphServiceUsersCollectionRequest
    {
        public GraphServiceUsersCollectionRequest(string url, GraphServiceClient client) : base(url, client) { }
        public IGraphServiceUsersCollectionRequest Select(string value) { AddOption("$select", value); return this; }
        public IGraphServiceUsersCollectionRequest Top(int value) { AddOption("$top", value.ToString()); return this; }

        public async Task<IGraphServiceUsersCollectionPage> GetAsync()
        {
            var (items, next) = await GetPageAsync();
            return new GraphServiceUsersCollectionPage(items) { NextPageRequest = next == null ? null : new GraphServiceUsersCollectionRequest(next, Client) };
        }
    }

    public interface IGraphServiceGroupsCollectionRequest : IBaseRequest
    {
        IGraphServiceGroupsCollectionRequest Select(string value);
        IGraphServiceGroupsCollectionRequest Top(int value);
        Task<IGraphServiceGroupsCollectionPage> GetAsync();
    }

    public class GraphServiceGroupsCollectionRequest : CollectionRequest<Group>, IGraphServiceGroupsCollectionRequest
    {
        public GraphServiceGroupsCollectionRequest(string url, GraphServiceClient client) : base(url, client) { }
        public IGraphServiceGroupsCollectionRequest Select(string value) { AddOption("$select", value); return this; }
        public IGraphServiceGroupsCollectionRequest Top(int value) { AddOption("$top", value.ToString()); return this; }

        public async Task<IGraphServiceGroupsCollectionPage> GetAsync()
        {
            var (items, next) = await GetPageAsync();
            return new GraphServiceGroupsCollectionPage(items) { NextPageRequest = next == null ? null : new GraphServiceGroupsCollectionRequest(next, Client) };
        }
    }

    public interface IGroupMembersCollectionWithReferencesRequest : IBaseRequest
    {
        IGroupMembersCollectionWithReferencesRequest Select(string value);
        IGroupMembersCollectionWithReferencesRequest Top(int value);
        Task<IGroupMembersCollectionWithReferencesPage> GetAsync();
    }

    public class GroupMembersCollectionWithReferencesRequest : CollectionRequest<DirectoryObject>, IGroupMembersCollectionWithReferencesRequest
    {
        public GroupMembersCollectionWithReferencesRequest(string url, GraphServiceClient client) : base(url, client) { }
        public IGroupMembersCollectionWithReferencesRequest Select(string value) { AddOption("$select", value); return this; }
        public IGroupMembersCollectionWithReferencesRequest Top(int value) { AddOption("$top", value.ToString()); return this; }

        public async Task<IGroupMembersCollectionWithReferencesPage> GetAsync()
        {
            var (items, next) = await GetPageAsync();
            return new GroupMembersCollectionWithReferencesPage(items) { NextPageRequest = next == null ? null : new GroupMembersCollectionWithReferencesRequest(next, Client) };
        }
    }

    public interface ICollectionPage<T> : IList<T>
    {
        IList<T> CurrentPage { get; }
    }

    public class CollectionPage<T> : List<T>, ICollectionPage<T>
    {
        public CollectionPage(IEnumerable<T> items) : base(items) { }
        public IList<T> CurrentPage => this;
    }

    public interface IGraphServiceUsersCollectionPage : ICollectionPage<User> { IGraphServiceUsersCollectionRequest NextPageRequest { get; } }
    public class GraphServiceUsersCollectionPage : CollectionPage<User>, IGraphServiceUsersCollectionPage
    {
        public GraphServiceUsersCollectionPage(IEnumerable<User> items) : base(items) { }
        public IGraphServiceUsersCollectionRequest NextPageRequest { get; set; }
    }

    public interface IGraphServiceGroupsCollectionPage : ICollectionPage<Group> { IGraphServiceGroupsCollectionRequest NextPageRequest { get; } }
    public class GraphServiceGroupsCollectionPage : CollectionPage<Group>, IGraphServiceGroupsCollectionPage
    {
        public GraphServiceGroupsCollectionPage(IEnumerable<Group> items) : base(items) { }
        public IGraphServiceGroupsCollectionRequest NextPageRequest { get; set; }
    }

    public interface IGroupMembersCollectionWithReferencesPage : ICollectionPage<DirectoryObject> { IGroupMembersCollectionWithReferencesRequest NextPageRequest { get; } }
    public class GroupMembersCollectionWithReferencesPage : CollectionPage<DirectoryObject>, IGroupMembersCollectionWithReferencesPage
    {
        public GroupMembersCollectionWithReferencesPage(IEnumerable<DirectoryObject> items) : base(items) { }
        public IGroupMembersCollectionWithReferencesRequest NextPageRequest { get; set; }
    }

    public class DirectoryObject
    {
        [JsonProperty("@odata.type")] public string ODataType { get; set; }
        public string Id { get; set; }

        /// <summary>The entity class named by "@odata.type" ("#microsoft.graph.user"), or the collection's own type.</summary>
        internal static Type TypeOf(string odataType, Type fallback)
        {
            switch (odataType)
            {
                case "#microsoft.graph.user": return typeof(User);
                case "#microsoft.graph.group": return typeof(Group);
                default: return fallback;
            }
        }
    }

    public class User : DirectoryObject
    {
        public bool? AccountEnabled { get; set; }
        public string DisplayName { get; set; }
        public string EmployeeId { get; set; }
        public string GivenName { get; set; }
        public string Mail { get; set; }
        public string OnPremisesDistinguishedName { get; set; }
        public string OnPremisesDomainName { get; set; }
        public string OnPremisesSecurityIdentifier { get; set; }
        public string OnPremisesUserPrincipalName { get; set; }
        public string Surname { get; set; }
        public string UserPrincipalName { get; set; }
    }

    public class Group : DirectoryObject
    {
        public string DisplayName { get; set; }
        public string Mail { get; set; }
        public string OnPremisesSecurityIdentifier { get; set; }
    }
}
