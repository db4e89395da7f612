/*
 * Reads Azure Blob Storage for a crawler connector and queries Azure role assignments and role
 * definitions through the management REST API. The constructor cleans the connection values and
 * sets retry options. It then resolves the account's primary blob endpoint, which the four blob
 * methods combine with the connection's token credential. Management calls go through
 * RunRequestWithTokenRefresh, which takes a bearer token from the shared cache and retries once
 * with a fresh token on 401. The endpoint is cached by storage account resource ID and the token
 * by connection ID, both in static caches, so instances built for the same connection reuse them.
 */
using Azure.Storage.Blobs;
using Azure.Storage.Blobs.Models;
using RallaRen.Connectors.AzureBlob.Business.Models;
using DorbeRex.Search.Logging;
using Newtonsoft.Json;
using DorbeRex.Search.Service.Interfaces;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Http;

namespace RallaRen.Connectors.AzureBlob
{
    public class AzureBlobClient : IBlobServiceClient
    {
        private static readonly ILogger _logger = LogManager.GetLogger(typeof(AzureBlobClient));
        /// <summary>
        /// The ManagementEndpoint app setting wins when present, otherwise the public Azure
        /// Resource Manager host is used; being a static readonly field, it is read once per
        /// process.
        /// </summary>
        private static readonly string _managementEndpoint = ConfigurationManager.AppSettings["ManagementEndpoint"] ?? "https://management.azure.com";

        private readonly RequestExecutor _requestExecutor;
        private readonly CacheManager _cacheManager;
        private readonly int _connectionId;
        private readonly BlobClientOptions _blobClientOptions;
        private readonly AzureBlobConnection _azureBlobConnection;

        public AzureBlobClient(int connectionId, string account, string applicationId, string storageAccResourceId, string tenantName)
        {
            // Pinning the service version fixes the blob REST version for every client built from
            // these options, and this one options object is shared by all blob calls of the
            // instance.
            _blobClientOptions = new BlobClientOptions(version: BlobClientOptions.ServiceVersion.V2020_10_02);

            //Retry setting to handle timetout issue
            _blobClientOptions.Retry.Delay = TimeSpan.FromSeconds(2);
            // Up to 5 retries after the first try, with exponential waits starting near 2 seconds
            // and capped by MaxDelay at 10 seconds.
            _blobClientOptions.Retry.MaxRetries = 5;
            _blobClientOptions.Retry.Mode = Azure.Core.RetryMode.Exponential; //Documentation says this is the default behaviour
            _blobClientOptions.Retry.MaxDelay = TimeSpan.FromSeconds(10);
            // Comes from NetworkTimeoutInSeconds, or 100 seconds when that setting is missing or
            // not an integer; it limits each try rather than the whole retried operation.
            _blobClientOptions.Retry.NetworkTimeout = Util.GetNetworkTimeoutValue();

            _cacheManager = new CacheManager();
            _requestExecutor = new RequestExecutor();
            _connectionId = connectionId;
            // All three values and the tenant name are trimmed of spaces, carriage returns and
            // newlines; a null argument throws, because CleanString calls Trim on it.
            _azureBlobConnection = new AzureBlobConnection(
                    Util.CleanString(account), 
                    Util.CleanString(applicationId), 
                    Util.CleanString(storageAccResourceId));
            // The role assignment calls use this blob service scope, formed by appending the
            // default blob service segment to the storage account resource ID.
            _azureBlobConnection.BlobServiceResourceId = $"{_azureBlobConnection.StorageAccountResourceId}/blobServices/default";
            _azureBlobConnection.TenantName = Util.CleanString(tenantName);
            // Must stay last: on a cache miss it calls the management API, which needs
            // _cacheManager, _requestExecutor and the connection object already set in order to
            // get a token, and any failure there makes the constructor throw.
            _azureBlobConnection.PrimaryEndpoint = LoadBlobServiceEndpointFromCache(Util.CleanString(storageAccResourceId));
        }

        #region Methods

        public IEnumerable<string> GetContainers()
        {
            var blobServiceUrl = new Uri(_azureBlobConnection.PrimaryEndpoint);

            var blobServiceClient = new BlobServiceClient(blobServiceUrl, _azureBlobConnection.GetTokenCredential(), _blobClientOptions);

            // Select is deferred, so the containers are listed when the caller enumerates the
            // result, and request failures surface there rather than in this method.
            var containers = blobServiceClient
                .GetBlobContainers()
                .Select(container => container.Name);

            return containers;
        }

        public BlobResult GetFile(string containerId, string subid)
        {
            var blobUrl = Util.BuildBlobUrl(_azureBlobConnection.PrimaryEndpoint, containerId, subid);

            // Download and GetProperties are two separate requests for the same blob; the caller
            // gets the download result with its content stream and the properties together.
            var blobClient = new BlobClient(blobUrl, _azureBlobConnection.GetTokenCredential(), _blobClientOptions);
            var downloadInfo = blobClient.Download().Value;
            var properties = blobClient.GetProperties().Value;

            return new BlobResult
            {
                Url = blobUrl.AbsoluteUri,
                DownloadInfo = downloadInfo,
                Properties = properties
            };
        }

        public BlobResult GetArchivedFile(string containerId, string subid)
        {
            var blobUrl = Util.BuildBlobUrl(_azureBlobConnection.PrimaryEndpoint, containerId, subid);

            var blobClient = new BlobClient(blobUrl, _azureBlobConnection.GetTokenCredential(), _blobClientOptions);
            // Only properties are requested, so no content is downloaded and DownloadInfo stays
            // null in the result.
            var properties = blobClient.GetProperties().Value;

            return new BlobResult
            {
                Url = blobUrl.AbsoluteUri,
                Properties = properties
            };
        }

        public AzureClientGetItemsResponse GetItems(string containerId, IEnumerable<string> pathPrefixes, int maxReturns, string continuationToken)
        {
            var blobItems = new List<CrawlReturnItem>();
            // Plain concatenation, so the container becomes a path segment only if PrimaryEndpoint
            // already ends with a slash, unlike BuildBlobUrl, which normalizes it.
            var urlTrailingSlash = _azureBlobConnection.PrimaryEndpoint + containerId;
            var uri = new Uri(urlTrailingSlash);
            var containerClient = new BlobContainerClient(uri, _azureBlobConnection.GetTokenCredential(), _blobClientOptions);

            // A null continuationToken starts at the first page; maxReturns is passed as the page
            // size hint.
            var results = containerClient.GetBlobs(BlobTraits.All).AsPages(continuationToken, maxReturns);
            var e = results.GetEnumerator();
            // Only the first page is read per call, and the caller pages by passing back the
            // returned ContinuationToken. Filtering happens after the page is fetched, so a call
            // can return fewer than maxReturns items, or none, while paging still advances.
            e.MoveNext();
            
            foreach (var blobItem in e.Current.Values)
            {
                //this condition is done because in case paths are configured , only those blobs which has configured folder  path should be crawled
                //example if 3views/2021 is configured in connection wizard then only blobs which start with this path should be crawled
                if (!pathPrefixes.Any() || pathPrefixes.Any(path => blobItem.Name.StartsWith(path)))
                {
                    // lastUpdate takes the clock time of LastModified and labels it UTC without
                    // converting it.
                    var item = new CrawlReturnItem
                    {
                        id = new CrawlItemId(blobItem.Name, CrawlItemType.Blob).ToString(),
                        subid = blobItem.Name,
                        lastUpdate = DateTime.SpecifyKind(blobItem.Properties.LastModified.Value.DateTime, DateTimeKind.Utc),
                        datastoretypeid = "BLOB_CONTENT_TYPE",
                        deleted = blobItem.Deleted,
                        isFolder = false,
                        extension = null
                    };

                    //This condition is done because some of the blobs were crawled as modified items 
                    // even if they were not updated so in the behaviour of the connector 
                    // the rule is that there is one blob in each container in the property blobitems 
                    // which holds in AccessTierChangedOn attribute the date of the last full crawl 
                    // so comparing the dates we know whether the blobs where updated or the access token was modified
                    // in this case last updated date is taken from property Properties.AccessTierChangedOn
                    if (blobItem.Properties.AccessTierChangedOn.HasValue)
                    {
                        // Keeps the later date: with AccessTierChangedOn at 10:00 and LastModified
                        // at 09:00, lastUpdate becomes 10:00; an earlier or equal tier change
                        // leaves LastModified in place.
                        if (blobItem.Properties.AccessTierChangedOn.Value.DateTime > blobItem.Properties.LastModified.Value.DateTime)
                        {
                            item.lastUpdate = DateTime.SpecifyKind(blobItem.Properties.AccessTierChangedOn.Value.DateTime, DateTimeKind.Utc);
                        }
                    }

                    blobItems.Add(item);
                }
            }

            // The token comes from the page, not from the filtered list, so it moves on even when
            // every blob on the page was skipped.
            return new AzureClientGetItemsResponse
            {
                Items = blobItems,
                ContinuationToken = e.Current.ContinuationToken
            };
        }

        public IEnumerable<RoleAssignmentsProperties> GetRoleAssignments(string containerName)
        {
            var logPrefix = "[GetRoleAssignments]";
            _logger.Debug($"{logPrefix} Entered method");

            var scope = _azureBlobConnection.BlobServiceResourceId;

            // The scope is the blob service resource ID built in the constructor, narrowed to one
            // container.
            var requestUrl = $"{_managementEndpoint}/{scope}/containers/{containerName}/providers/Microsoft.Authorization/roleAssignments?api-version=2015-07-01";

            // A 401 is retried once with a refreshed token; other failures are not retried here,
            // unlike GetBlobServiceEndpoint, which goes through ExecuteWithRetry.
            var responseMessage = RunRequestWithTokenRefresh(requestUrl);
            var responseMessageTask = responseMessage.Content.ReadAsStringAsync();
            // The body is read before the status check so the error message can include it; Wait
            // blocks the calling thread.
            responseMessageTask.Wait();

            if (!responseMessage.IsSuccessStatusCode)
            {
                var errorMessage = $"{logPrefix} Could not retrieve role assignments. Status code: {responseMessage.StatusCode}. Response content: {responseMessageTask.Result}.";
                _logger.Error($"{logPrefix} {errorMessage}");

                throw new Exception(errorMessage);
            }
            var result = JsonConvert.DeserializeObject<RoleAssignmentsResult>(responseMessageTask.Result);
            // Only the properties of each assignment are returned, through a deferred Select.
            return result.Value.Select(x => x.Properties);
        }

        public IEnumerable<string> GetPermissionsForRole(string roleDefinitionId)
        {
            var logPrefix = "[GetPermmissionForRole]";
            _logger.Debug($"{logPrefix} Entered method");

            // The URL is the management endpoint, a slash, then roleDefinitionId as given.
            var requestUrl = $"{_managementEndpoint}/{roleDefinitionId}?api-version=2015-07-01";

            var responseMessage = RunRequestWithTokenRefresh(requestUrl);
            var responseMessageTask = responseMessage.Content.ReadAsStringAsync();
            responseMessageTask.Wait();

            if (!responseMessage.IsSuccessStatusCode)
            {
                var errorMessage = $"{logPrefix} Could not retrieve permissions. Status code: {responseMessage.StatusCode}. Response content: {responseMessageTask.Result}.";
                _logger.Error($"{logPrefix} {errorMessage}");

                throw new Exception(errorMessage);
            }
            var result = JsonConvert.DeserializeObject<RoleDefinitionResult>(responseMessageTask.Result);
            // Only the Actions of the first permission entry are returned; First throws if the
            // role has no permission entries.
            return result.Properties.Permissions.First().Actions;
        }

        #endregion Methods

        #region Blob Service Endpoint

        /// <summary>
        /// Cache-aside read: the endpoint is cached by storage account resource ID with a six-hour
        /// sliding expiry, so later clients for the same account skip the management call.
        /// </summary>
        private string LoadBlobServiceEndpointFromCache(string storageAccountResourceId)
        {
            var blobServiceEndpoint = _cacheManager.GetBlobServiceEndpoint(storageAccountResourceId);

            if (blobServiceEndpoint == null)
            {
                blobServiceEndpoint = GetBlobServiceEndpoint(storageAccountResourceId);
                _cacheManager.PopulateBlobServiceEndpoint(storageAccountResourceId, blobServiceEndpoint);
            }

            return blobServiceEndpoint;
        }

        private string GetBlobServiceEndpoint(string storageAccountResourceId)
        {
            var logPrefix = "[GetBlobServiceEndpoint]";
            var stopwatch = Stopwatch.StartNew();
            // No slash is inserted, so the resource ID must begin with one; the response holds the
            // account properties, including its primary endpoints.
            var requestUrl = $"{_managementEndpoint}{storageAccountResourceId}?api-version=2021-01-01";

            _logger.Debug($"{logPrefix} Retrieving blob service endpoint. Making request to '{requestUrl}'");

            // Retries are keyed by subscription ID, so throttling seen for one account also holds
            // back lookups for other accounts in the same subscription; a failed status is thrown
            // as RequestFailedException.
            var httpTask = _requestExecutor.ExecuteWithRetry(GetSubscriptionId(storageAccountResourceId),
                () => RunRequestWithTokenRefresh(requestUrl));
            var responseContentTask = httpTask.Content.ReadAsStringAsync();
            responseContentTask.Wait();

            stopwatch.Stop();
            _logger.Debug($"{logPrefix} Retrieved blob service endpoint. Took {stopwatch.ElapsedMilliseconds}ms.");

            // Only the blob endpoint is taken from the response.
            return JsonConvert.DeserializeObject<StorageAccountPropertiesResponse>(responseContentTask.Result).Properties.PrimaryEndpoints.Blob;
        }

        /// <summary>
        /// Example: /subscriptions/abc/resourceGroups/rg/providers/x gives abc. If /resourceGroups/
        /// is absent or at the very start, the whole ID is kept and only the /subscriptions/ text
        /// is removed.
        /// </summary>
        private string GetSubscriptionId(string storageAccountResourceId)
        {
            var subscriptionId = storageAccountResourceId;
            var resourceGroupIndex = storageAccountResourceId.IndexOf("/resourceGroups/");
            if (resourceGroupIndex > 0)
            {
                subscriptionId = storageAccountResourceId.Substring(0, resourceGroupIndex);
            }
            if (subscriptionId.StartsWith("/subscriptions/"))
            {
                subscriptionId = subscriptionId.Replace("/subscriptions/", string.Empty);
            }

            return subscriptionId;
        }

        /// <summary>
        /// Executes a GET request and refreshes the access token in case an unauthorized response is received.
        /// </summary>
        private HttpResponseMessage RunRequestWithTokenRefresh(string url)
        {
            var accessToken = LazyLoadAccessToken(_connectionId);
            var httpTask = _requestExecutor.RunGet(url, accessToken);
            // There is only one refresh and retry; the second response is returned whatever its
            // status, and the callers check it.
            if (httpTask.StatusCode == HttpStatusCode.Unauthorized)
            {
                _logger.Debug("Unauthorized request. Refreshing access token and retrying.");
                accessToken = LazyLoadAccessToken(_connectionId, forceRefresh: true);
                httpTask = _requestExecutor.RunGet(url, accessToken);
            }

            return httpTask;
        }

        /// <summary>
        /// Static, so token loading is serialized across all client instances, not only those
        /// sharing a connection.
        /// </summary>
        private static readonly object _accessTokenSync = new object();

        private string LazyLoadAccessToken(int connectionId, bool forceRefresh = false)
        {
            // Double-checked lookup: the first read avoids the lock on a cache hit, and the second
            // read inside the lock keeps threads that waited from each fetching a token. With
            // forceRefresh every caller fetches a new token, even right after another thread
            // refreshed it.
            var accessToken = _cacheManager.GetAccessToken(connectionId);
            if (accessToken == null || forceRefresh)
            {
                lock (_accessTokenSync)
                {
                    accessToken = _cacheManager.GetAccessToken(connectionId);
                    if (accessToken == null || forceRefresh)
                    {
                        accessToken = _azureBlobConnection.GetAccessToken();
                        // Stored under the connection ID with the six-hour sliding policy; a
                        // cached token that is no longer accepted is replaced through the 401 path
                        // in RunRequestWithTokenRefresh.
                        _cacheManager.PopulateAccessToken(connectionId, accessToken);
                    }
                }
            }

            return accessToken;
        }

        #endregion Blob Service Endpoint
    }
}
