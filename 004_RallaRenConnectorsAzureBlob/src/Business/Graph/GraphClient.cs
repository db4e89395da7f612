/*
 * Reads users, groups and a group's members from Microsoft Graph and returns them as plain lists.
 * Each public method runs its Impl method on the thread pool and blocks for the result. The Impl
 * builds a request with a select list and a page size, and ProcessAllResultPages follows each
 * page's next request, handing every page to a callback that appends to a local list. Each page
 * request runs inside HandleTokenExpiration, which on an expired-token failure rebuilds the
 * service client with a new token and repeats the request. The bearer token lives in _accessToken,
 * is read on every request and is replaced under a lock.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using DorbeRex.Search.Logging;
using Graph.Community;
using Microsoft.Graph;

namespace RallaRen.Connectors.AzureBlob.Business.Graph
{
    public class GraphClient : IGraphClient, IDisposable
    {
        /// <summary>
        /// HandleTokenExpiration treats these as an expired token: the first code on its own, or
        /// the invalid-token code only together with this exact message.
        /// </summary>
        private const string TokenExpiredErrorCodesString = "Authentication_ExpiredToken";
        private const string InvalidAuthenticationTokenString = "InvalidAuthenticationToken";
        private const string AccessTokenExpirationMessage = "Access token has expired.";
        private readonly ILogger _logger = LogManager.GetLogger(typeof(GraphClient));
        private readonly object accessTokenSync = new object();

        /// <summary>
        /// Current bearer token. The authentication delegate reads this field on each request, so
        /// replacing it changes the header of every later request.
        /// </summary>
        private string _accessToken;
        private readonly string _url;
        private readonly string _tenant;
        private readonly string _certificateName;
        private readonly string _appId;
        /// <summary>
        /// Page size for group member requests, taken from GraphApiDefaultPageSize; users and
        /// groups read their own settings.
        /// </summary>
        private readonly int _defaultApiPageSize;
        /// <summary>
        /// Built once and shared by every GraphServiceClient that CreateGraphServiceClient makes,
        /// so a token refresh keeps the same handler pipeline.
        /// </summary>
        private readonly HttpProvider _graphHttpProvider;
        private GraphServiceClient _graphServiceClient;

        /// <summary>
        /// Select lists sent with user and group requests. Each name should match a property copied
        /// in the mappings below, because Graph leaves unselected fields null.
        /// </summary>
        private const string UserProperties = "userPrincipalName,onPremisesSecurityIdentifier,displayName,accountEnabled,employeeId,givenName,id,mail,onPremisesDistinguishedName,onPremisesDomainName,onPremisesUserPrincipalName,surname";
        private const string GroupProperties = "id,onPremisesSecurityIdentifier,displayName,mail";

        public GraphClient(string url, string tenant, string certificateName, string appId)
        {
            _url = url;
            _tenant = tenant;
            _certificateName = certificateName;
            _appId = appId;
            // int.Parse throws if the setting is missing or not an integer, so construction fails
            // before any request is made.
            _defaultApiPageSize = int.Parse(ConfigurationManager.AppSettings["GraphApiDefaultPageSize"]);

            // The provider must exist before CreateGraphServiceClient runs, because that method
            // passes it to the new client and also fetches the first token.
            _graphHttpProvider = CreateGraphHttpProvider();
            CreateGraphServiceClient();
        }

        public void Dispose()
        {
            // The provider was created with disposeHandler set to true, so this also disposes the
            // logging handler. No request may follow.
            if (_graphHttpProvider != null)
                _graphHttpProvider.Dispose();
        }

        private static HttpProvider CreateGraphHttpProvider()
        {
            // Graph's default handlers are chained into one pipeline and then wrapped, so every
            // request and response passes through the logging handler.
            var defaultHandlers = Microsoft.Graph.GraphClientFactory.CreateDefaultHandlers();
            var httpClientHandler = Microsoft.Graph.GraphClientFactory.CreatePipeline(defaultHandlers);

            // Construct and use the new LoggingMessageHandler
            var graphHttpMessageLogger = new GraphHttpMessageLogger();
            var loggingHandler = new LoggingMessageHandler(graphHttpMessageLogger, httpClientHandler);

            return new HttpProvider(loggingHandler, true, new Serializer());
        }

        private void CreateGraphServiceClient()
        {
            // The .default scope asks for all application permissions granted to the app on Graph,
            // rather than naming scopes one by one.
            _accessToken = Util.GetAccessToken(_certificateName, _tenant, _appId, new string[] { "https://graph.microsoft.com/.default" });

            // The lambda reads _accessToken when each request is sent, not when the lambda is
            // created.
            IAuthenticationProvider authProvider = new DelegateAuthenticationProvider((requestMessage) =>
            {
                requestMessage.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", _accessToken);
                return Task.FromResult(0);
            });


            _graphServiceClient = new GraphServiceClient(_url + "/v1.0", authProvider, _graphHttpProvider);
        }

        public List<GraphUser> GetUsers()
        {
            return RunAsyncMethodSynchronously(() => GetUsersImpl());
        }

        private Task<List<GraphUser>> GetUsersImpl()
        {
            _logger.Debug("GraphClient.GetUsers Called");

            var graphUsers = new List<GraphUser>();

            // Read on every call; a missing or non-integer value makes int.Parse throw before any
            // request is sent.
            var defaultApiGetUsersPageSize = int.Parse(ConfigurationManager.AppSettings["GraphApiGetUsersPageSize"]);

            IGraphServiceUsersCollectionRequest usersRequest = _graphServiceClient.Users.Request()
                                    .Select(UserProperties)
                                    .Top(defaultApiGetUsersPageSize);

            var pageNumber = 0;
            ProcessAllResultPages<IGraphServiceUsersCollectionPage>(usersRequest, (result) =>
            {
                _logger.Debug(string.Format("[GetUsersImpl] Processing page #{0}.", pageNumber++));

                // AddRange enumerates the lazy Select at once, so mapping runs inside the page
                // callback. A user that fails to map is logged and dropped as null, and the rest
                // of the page is kept.
                graphUsers.AddRange(result.Select(user =>
                {
                    try
                    {
                        return new GraphUser
                        {
                            UserPrincipalName = user.UserPrincipalName,
                            OnPremisesSecurityIdentifier = user.OnPremisesSecurityIdentifier,
                            DisplayName = user.DisplayName,
                            AccountEnabled = user.AccountEnabled,
                            EmployeeId = user.EmployeeId,
                            GivenName = user.GivenName,
                            Id = user.Id,
                            Mail = user.Mail,
                            OnPremisesDistinguishedName = user.OnPremisesDistinguishedName,
                            OnPremisesDomainName = user.OnPremisesDomainName,
                            OnPremisesUserPrincipalName = user.OnPremisesUserPrincipalName,
                            Surname = user.Surname
                        };
                    }
                    catch (Exception e)
                    {
                        _logger.Error("Unable to create GraphUser object", e);
                        return null;
                    }
                }).Where(u => u != null));
            });

            _logger.Debug(string.Format("GraphClient.GetUsers Finished. Returning {0} users", graphUsers.Count));

            return Task.FromResult(graphUsers);
        }

        public List<GraphGroup> GetGroups()
        {
            return RunAsyncMethodSynchronously(() => GetGroupsImpl());
        }

        private Task<List<GraphGroup>> GetGroupsImpl()
        {
            _logger.Debug("GraphClient.GetGroups Called");

            var graphGroups = new List<GraphGroup>();

            var defaultApiGetGroupsPageSize = int.Parse(ConfigurationManager.AppSettings["GraphApiGetGroupsPageSize"]);

            IGraphServiceGroupsCollectionRequest groupsRequest = _graphServiceClient.Groups.Request()
                .Select(GroupProperties)
                .Top(defaultApiGetGroupsPageSize);

            var pageNumber = 0;
            ProcessAllResultPages<IGraphServiceGroupsCollectionPage>(groupsRequest, (result) =>
            {
                _logger.Debug(string.Format("[GetGroupsImpl] Processing page #{0}.", pageNumber++));

                graphGroups.AddRange(result.Select(group =>
                {
                    try
                    {
                        return new GraphGroup
                        {
                            Id = group.Id,
                            DisplayName = group.DisplayName,
                            Mail = group.Mail,
                            OnPremisesSecurityIdentifier = group.OnPremisesSecurityIdentifier
                        };
                    }
                    catch (Exception e)
                    {
                        _logger.Error("Unable to create GraphGroup object", e);
                        return null;
                    }
                }).Where(g => g != null));
            });

            _logger.Debug(string.Format("GraphClient.GetGroups Finished. Returning {0} groups", graphGroups.Count));

            return Task.FromResult(graphGroups);
        }

        public GraphGroupMembers GetGroupMembers(string groupId)
        {
            return RunAsyncMethodSynchronously(() => GetGroupMembersImpl(groupId));
        }

        private Task<GraphGroupMembers> GetGroupMembersImpl(string groupId)
        {
            _logger.Debug("GraphClient.GetGroupMembers Called (Group Id: " + groupId + ")");

            var graphGroupMembers = new GraphGroupMembers
            {
                UserIds = new List<string>(),
                GroupIds = new List<string>()
            };

            // Only id and userPrincipalName are selected, which is all the member loop reads.
            IGroupMembersCollectionWithReferencesRequest groupMembersRequest = _graphServiceClient.Groups[groupId].Members.Request()
                .Select("id,userPrincipalName")
                .Top(_defaultApiPageSize);

            ProcessAllResultPages<IGroupMembersCollectionWithReferencesPage>(groupMembersRequest, resultPage =>
            {
                // A user adds its principal name, not its id, to UserIds, and a group adds its id
                // to GroupIds. Members of any other type are skipped. A page with one user and one
                // nested group therefore adds one entry to each list.
                foreach (var member in resultPage.CurrentPage)
                {
                    try
                    {
                        var user = member as User;
                        if (user != null)
                        {
                            graphGroupMembers.UserIds.Add(user.UserPrincipalName);
                        }
                        else
                        {
                            var group = member as Group;
                            if (group != null)
                            {
                                graphGroupMembers.GroupIds.Add(group.Id);
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        _logger.Error("Unable to return member", e);
                    }
                }
            });

            _logger.Debug(string.Format("GraphClient.GetGroupMembers Finished. (Group Id: {0}) Returning {1} users and {2} groups", groupId, graphGroupMembers.UserIds.Count, graphGroupMembers.GroupIds.Count));

            return Task.FromResult(graphGroupMembers);
        }

        private delegate void GraphRequest();
        
        private void HandleTokenExpiration(GraphRequest graphRequest)
        {
            // Token seen before the request, so a refresh can tell whether another thread has
            // already replaced it.
            var capturedAccessToken = _accessToken;

            try
            {
                graphRequest();
            }
            catch (Exception ex)
            {
                // Task.Wait wraps failures in AggregateException, so the ServiceException is
                // looked for one level down.
                var serviceException = ex.InnerException as ServiceException;
                if (serviceException != null &&
                    (serviceException.Error.Code == TokenExpiredErrorCodesString ||
                     (serviceException.Error.Code == InvalidAuthenticationTokenString &&
                      serviceException.Error.Message == AccessTokenExpirationMessage)))
                {
                    ResetClientWithNewToken(capturedAccessToken);
                    // Retried once; if the retry throws, that exception leaves this method.
                    graphRequest();
                }

                // Unwraps nested AggregateExceptions down to the first exception that is not an
                // aggregate.
                while (ex is AggregateException)
                {
                    ex = ex.InnerException;
                }

                // A NullReferenceException also triggers a refresh and one retry. Exceptions that
                // match neither case are not rethrown here.
                if (ex is NullReferenceException)
                {
                    ResetClientWithNewToken(capturedAccessToken);
                    graphRequest();
                }
            }
        }

        private void ResetClientWithNewToken(string originalAccessToken)
        {
            _logger.Info("Token expireation detected");

            // We use a lock here so that multiple threads dont update the token at the same time
            lock (accessTokenSync)
            {
                // If _accessToken still equals the token captured before the failing request, no
                // other thread has refreshed it, so this thread rebuilds the client with a new
                // token. Otherwise the caller just retries with the token that was already
                // replaced.
                if (_accessToken == originalAccessToken)
                {
                    _logger.Info("Refreshing token");
                    CreateGraphServiceClient();
                }
            }
        }

        private TResult RunAsyncMethodSynchronously<TResult>(Func<Task<TResult>> asyncMethod)
        {
            // Task.Run moves the work to the thread pool and Result blocks the caller; failures
            // arrive as AggregateException.
            Task<TResult> task = Task.Run(() => asyncMethod());

            return task.Result;
        }
        
        /// <summary>
        /// Adapts a plain callback to the Func overload by always answering true, so every page is
        /// read.
        /// </summary>
        private void ProcessAllResultPages<TResult>(IBaseRequest request, Action<TResult> processorDelegate)
        {
            ProcessAllResultPages(request, new Func<TResult, bool>(x =>
            {
                processorDelegate(x);
                return true;
            }));
        }

        /// <summary>
        /// Fetches a page, passes it to the callback and moves on to the page's NextPageRequest,
        /// which is null after the last page. A callback that returns false stops the loop early.
        /// GetAsync and NextPageRequest are bound at run time, so TResult must be the page type
        /// that GetAsync returns.
        /// </summary>
        private void ProcessAllResultPages<TResult>(IBaseRequest request, Func<TResult, bool> processorDelegate)
        {
            do
            {
                Task<TResult> graphServiceResponseTask = null;
                HandleTokenExpiration(() =>
                {
                    _logger.Debug("[ProcessAllResultPages] Executing request.");
                    // The lambda reads the request variable when it runs, so a retry after a token
                    // refresh sends the same current request again.
                    graphServiceResponseTask = ((dynamic)request).GetAsync();
                    graphServiceResponseTask.Wait();
                    _logger.Debug("[ProcessAllResultPages] Request executed.");
                });

                var continueProccessing = processorDelegate(graphServiceResponseTask.Result);

                if (!continueProccessing)
                {
                    break;
                }

                request = ((dynamic)graphServiceResponseTask.Result).NextPageRequest;
            }
            while (request != null);
        }
    }
}
