using RallaRen.ElasticSearch.Handlers;
using RallaRen.Elasticsearch.Handlers;
using RallaRen.Elasticsearch.Helpers;
using RallaRen.Elasticsearch.Interfaces;
using RallaRen.Elasticsearch.Models;
using System;
using System.Net;
using System.Net.Http;
using System.Runtime;
using System.Runtime.Caching;
using System.Text;

namespace RallaRen.Elasticsearch.WebClients
{
    /// <summary>
    /// Client built on HttpClient; blocks on each async call and gives back the body as a string.
    /// </summary>
    public class HttpClientBasedClient : IWebClient
    {
        private HttpClient _httpClient;
        private ElasticClientHandlerBase _clientHandler;

        public HttpClientBasedClient(ElasticConnectionSettings elasticConnectionSettings)
        {
            _clientHandler = GetHttpClientHandler(elasticConnectionSettings);
            // The HttpClient comes from a shared helper keyed on address, handler and timeout, so
            // clients may be shared between instances.
            _httpClient = HttpClientHelper.GetOrCreateHttpClient(elasticConnectionSettings.Address, _clientHandler, elasticConnectionSettings.TimeoutInSeconds);
        }

        public string DeleteAsync(string relativeUrl)
        {
            //due to race conditions when using awsv4aith signing, we have to add the authentication in seperate header instead of using the default request
            if (!_clientHandler.HasAuthenticationSet)
            {
                // This sets a default header on what may be a shared HttpClient, so it affects
                // every request sent through it.
                _httpClient.DefaultRequestHeaders.Authorization = _clientHandler.GetAuthenticationHeader();
            }
            var response = Send(HttpMethod.Delete, relativeUrl);
            return ReadResponse(response);
        }

        public string GetStringAsync(string relativeUrl)
        {
            //due to race conditions when using awsv4aith signing, we have to add the authentication in seperate header instead of using the default request
            if (!_clientHandler.HasAuthenticationSet)
            {
                _httpClient.DefaultRequestHeaders.Authorization = _clientHandler.GetAuthenticationHeader();
            }
            // GetStringAsync skips ReadResponse and throws the HttpClient's own exception on a
            // failed status.
            return Send(HttpMethod.Get, relativeUrl).EnsureSuccessStatusCode().Content.ReadAsStringAsync().GetAwaiter().GetResult();
        }

        public string PostAsync(string relativeUrl, string requestBody)
        {
            //due to race conditions when using awsv4aith signing, we have to add the authentication in seperate header instead of using the default request
            if (!_clientHandler.HasAuthenticationSet)
            {
                _httpClient.DefaultRequestHeaders.Authorization = _clientHandler.GetAuthenticationHeader();
            }
            StringContent stringContent = new StringContent(requestBody, Encoding.UTF8, "application/json");
            var response = Send(HttpMethod.Post, relativeUrl, stringContent);

            return ReadResponse(response);
        }

        public string PutAsync(string relativeUrl, string requestBody)
        {
            //due to race conditions when using awsv4aith signing, we have to add the authentication in seperate header instead of using the default request
            if (!_clientHandler.HasAuthenticationSet)
            {
                _httpClient.DefaultRequestHeaders.Authorization = _clientHandler.GetAuthenticationHeader();
            }
            StringContent stringContent = new StringContent(requestBody, Encoding.UTF8, "application/json");
            var response = Send(HttpMethod.Put, relativeUrl, stringContent);

            return ReadResponse(response);
        }

        public string SendAsync(string relativeUrl)
        {
            //due to race conditions when using awsv4aith signing, we have to add the authentication in seperate header instead of using the default request
            if (!_clientHandler.HasAuthenticationSet)
            {
                _httpClient.DefaultRequestHeaders.Authorization = _clientHandler.GetAuthenticationHeader();
            }
            // The relative Uri is resolved against the HttpClient's base address.
            var response = _httpClient.SendAsync(new HttpRequestMessage(HttpMethod.Head, new Uri(relativeUrl, UriKind.Relative)) { Version = HttpVersion.Version11 }).GetAwaiter().GetResult();

            return ReadResponse(response);
        }

        /// <summary>
        /// Requests go out as HTTP/1.1, as on .NET Framework; Mono makes a new HttpRequestMessage
        /// HTTP/2.0, for which the AWS signing handler adds an ":authority" header.
        /// </summary>
        private HttpResponseMessage Send(HttpMethod method, string relativeUrl, HttpContent content = null)
            => _httpClient.SendAsync(new HttpRequestMessage(method, relativeUrl) { Content = content, Version = HttpVersion.Version11 }).GetAwaiter().GetResult();

        /// <summary>
        /// The first settings type that matches wins; any other settings type gets the
        /// unauthenticated handler.
        /// </summary>
        private static ElasticClientHandlerBase GetHttpClientHandler(ElasticConnectionSettings elasticConnectionSettings)
        {
            if (elasticConnectionSettings is AWSElasticConnectionSettings)
            {
                var awsSettings = (AWSElasticConnectionSettings)elasticConnectionSettings;
                return new AWSSigningClientHandler(awsSettings.Service, awsSettings.Region, awsSettings.AccessKey, awsSettings.SecretAccessKey);
            }

            if (elasticConnectionSettings is BasicAuthenticationElasticConnectionSettings)
            {
                var basicAuthSettings = (BasicAuthenticationElasticConnectionSettings)elasticConnectionSettings;
                return new BaseAuthenticationClientHandler(basicAuthSettings.User, basicAuthSettings.Password);
            }

            if (elasticConnectionSettings is TokenBasedAuthenticationConnectionSettings)
            {
                return new TokenBasedAuthenticationClientHandler(((TokenBasedAuthenticationConnectionSettings)elasticConnectionSettings).GetTokenRequest);
            }
            if (elasticConnectionSettings is ApiKeyAuthenticationConnectionSettings)
            {
                return new ApiKeyAuthenticationClientHandler(((ApiKeyAuthenticationConnectionSettings)elasticConnectionSettings).ApiKey);
            }
            return new DefaultClientHandler();
        }

        /// <summary>
        /// Any non-success status throws; 401 and 403 carry only the quoted body, other statuses
        /// also carry status and reason.
        /// </summary>
        private string ReadResponse(HttpResponseMessage responseMessage)
        {
            var response = responseMessage.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            if (!responseMessage.IsSuccessStatusCode)
            {
                if (responseMessage.StatusCode == HttpStatusCode.Forbidden || responseMessage.StatusCode == HttpStatusCode.Unauthorized)
                {
                    throw new SimpleHttpResponseException(responseMessage.StatusCode, $"\"{response}\"");
                }
            }
            if (!responseMessage.IsSuccessStatusCode)
            {
                throw new SimpleHttpResponseException(responseMessage.StatusCode, $"Error. The web request was unsuccessful. StatusCode:\"{responseMessage.StatusCode}\". ReasonPharase:\"{responseMessage.ReasonPhrase}\". Original response: {(string.IsNullOrEmpty(response) ? "empty" : response)}");
            }
            return response;
        }
    }
}
