/*
 * Sends HTTP GET and POST requests to a Solr server and returns each response body as a string.
 * All requests share one HttpClient per instance, which the constructor configures with a timeout
 * and, when a user id is given, a Basic authorization header. The public methods only build a URL
 * from the server address and a command path: {server}/solr/{collection}/{command} for collection
 * calls, {server}/solr/{command} for admin calls, and {server}/api/cluster/{command} for cluster
 * calls. Exceptions are logged and rethrown unchanged.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using DorbeRex.Search.Logging;

namespace RallaRen.SolrIndexCommon
{
    public class SolrCommunication : ISolrCommunication
    {
        private static ILogger _logger = LogManager.GetLogger(typeof(SolrCommunication));
        /// <summary>
        /// Composite format filled as server address, collection, command path; server S,
        /// collection c1 and command update give S/solr/c1/update. The command may carry its own
        /// query string, since nothing is escaped.
        /// </summary>
        private static string _requestToSolrUri = "{0}/solr/{1}/{2}";
        
        /// <summary>
        /// Owned by each instance, so every instance keeps its own timeout and credentials.
        /// </summary>
        private HttpClient client;
        private string _serverAddress;
        
        /// <summary>
        /// Timeout is in milliseconds, so the default 12000 means 12 seconds per request. When
        /// userId is null or empty no Authorization header is set.
        /// </summary>
        public SolrCommunication(string serverAddress, string userId, string userPassword, int timeout = 12000)
        {
            _serverAddress = serverAddress;
            client = new HttpClient();
            client.Timeout = TimeSpan.FromMilliseconds(timeout);
            
            if (!string.IsNullOrEmpty(userId))
            {
                // Builds the Basic credential as the ASCII bytes of userId:userPassword,
                // base64-encoded; user a with password b gives a:b and the header value Basic
                // YTpi.
                var authData = string.Format("{0}:{1}", userId, userPassword);
                var authHeaderBytes = Encoding.ASCII.GetBytes(authData);
                client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Basic", Convert.ToBase64String(authHeaderBytes));    
            }
        }

        /// <summary>
        /// An HTTP error status does not throw here, so the caller receives Solr's error body as
        /// the returned string.
        /// </summary>
        public async Task<string> PostToSolrAsync(string collection, string commandUrl, string contentType, string text)
        {
            try
            {
                string postUrl = string.Format(_requestToSolrUri, _serverAddress, collection, commandUrl);

                var httpContent
                    = new StringContent(text, Encoding.UTF8, contentType);

                HttpResponseMessage httpResponse = await client.PostAsync(postUrl, httpContent);
                return await httpResponse.Content.ReadAsStringAsync();
            }
            catch (Exception e)
            {
                _logger.Error("[SolrCommunication] Error processing request: ", e);
                throw;
            }
        }

        public async Task<string> PostToSolrAsync(string collection, string commandUrl, byte[] body)
        {
            try
            {
                string postUrl = string.Format(_requestToSolrUri, _serverAddress, collection, commandUrl);

                var httpContent = new ByteArrayContent(body);

                HttpResponseMessage httpResponse = await client.PostAsync(postUrl, httpContent);
                // Unlike the string overload, a non-success status throws HttpRequestException,
                // which the catch below logs and rethrows.
                httpResponse.EnsureSuccessStatusCode();
                return await httpResponse.Content.ReadAsStringAsync();
            }
            catch (Exception e)
            {
                _logger.Error("[SolrCommunication] Error processing request: ", e);
                throw;
            }
        }

        public async Task<string> GetFromSolrAsync(string collection, string commandUrl)
        {
            try
            {
                string getUrl = string.Format(_requestToSolrUri, _serverAddress, collection, commandUrl);
                HttpResponseMessage httpResponse = await client.GetAsync(getUrl);
                return await httpResponse.Content.ReadAsStringAsync();
            }
            catch (Exception e)
            {
                _logger.Error("[SolrCommunication] Error processing request: ", e);
                throw;
            }
        }

        public async Task<string> GetFromSolrAdminAsync(string commandUrl)
        {
            // No collection segment, for admin endpoints addressed directly under /solr.
            string _getUrlFormat = "{0}/solr/{1}";

            try
            {
                string getUrl = string.Format(_getUrlFormat, _serverAddress, commandUrl);
                HttpResponseMessage httpResponse = await client.GetAsync(getUrl);
                return await httpResponse.Content.ReadAsStringAsync();
            }
            catch (Exception e)
            {
                _logger.Error("[SolrCommunication] Error processing request: ", e);
                throw;
            }
        }

        public async Task<string> PostToSolrAdminAsync(string commandUrl, byte[] body)
        {
            string _postUrlFormat = "{0}/solr/{1}";
            string postUrl = string.Format(_postUrlFormat, _serverAddress, commandUrl);

            return await PostAsync(postUrl, new ByteArrayContent(body));
        }

        public async Task<string> PostToClusterApiAsync(string commandUrl, string text)
        {
            string _postUrlFormat = "{0}/api/cluster/{1}";
            string postUrl = string.Format(_postUrlFormat, _serverAddress, commandUrl);

            return await PostAsync(postUrl, new StringContent(text, Encoding.UTF8, "application/json"));
        }

        /// <summary>
        /// Shared by the admin and cluster POST methods: it returns the body whatever the status
        /// code. The bare throw keeps the original exception type and stack for callers.
        /// </summary>
        private async Task<string> PostAsync(string requestUri, HttpContent httpContent)
        {
            try
            {
                HttpResponseMessage httpResponse = await client.PostAsync(requestUri, httpContent);
                return await httpResponse.Content.ReadAsStringAsync();
            }
            catch (Exception e)
            {
                _logger.Error("[SolrCommunication] Error processing request: ", e);
                throw;
            }
        }
    }
}
