/*
 * Implements IWebClient on HttpWebRequest. Each verb method builds a request through CreateRequest
 * and reads it synchronously through GetResponse, despite the Async names. The constructor fixes
 * the base address, the timeout and an auth manager chosen by WebRequestAuthFactory from the
 * settings. CreateRequest adds that manager's header to each request and writes any body before
 * the response is read. Error responses that carry a body are returned as ordinary strings; only
 * empty error bodies and failures without any response raise exceptions.
 */
using RallaRen.Elasticsearch.Factories;
using RallaRen.Elasticsearch.Interfaces;
using RallaRen.Elasticsearch.Models;
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Text;

namespace RallaRen.Elasticsearch.WebClients
{
    public class HttpWebRequestBasedClient : IWebClient
    {
        private string _elasticBaseAddress;
        private int _timeout;
        private IElasticWebRequestAuthManager _authenticationManager;

        public HttpWebRequestBasedClient(ElasticConnectionSettings elasticConnectionSettings)
        {
            _elasticBaseAddress = elasticConnectionSettings.Address.TrimEnd('/');
            // Kept in seconds and converted to milliseconds in CreateRequest.
            _timeout = elasticConnectionSettings.TimeoutInSeconds;

            _authenticationManager = WebRequestAuthFactory.GetAuthenticationHandler(elasticConnectionSettings);
        }

        public string DeleteAsync(string relativeUrl)
        {
            HttpWebRequest webRequest = CreateRequest(relativeUrl, string.Empty, "DELETE");
            return GetResponse(webRequest);
        }

        public string GetStringAsync(string relativeUrl)
        {
            HttpWebRequest webRequest = CreateRequest(relativeUrl, string.Empty, "GET");
            return GetResponse(webRequest);
        }

        public string PostAsync(string relativeUrl, string requestBody)
        {
            HttpWebRequest webRequest = CreateRequest(relativeUrl, requestBody, "POST");
            return GetResponse(webRequest);
        }

        public string PutAsync(string relativeUrl, string requestBody)
        {
            HttpWebRequest webRequest = CreateRequest(relativeUrl, requestBody, "PUT");
            return GetResponse(webRequest);
        }

        public string SendAsync(string relativeUrl)
        {
            var webRequest = CreateRequest(relativeUrl, string.Empty, "HEAD");

            return GetResponse(webRequest);
        }

        private HttpWebRequest CreateRequest(string relativeUrl, string requestBody, string verb)
        {
            Stopwatch stopWatch = Stopwatch.StartNew();
            var webRequest = WebRequest.CreateHttp(_elasticBaseAddress + relativeUrl);
            // HttpWebRequest.Timeout is in milliseconds, so the default 30 seconds becomes 30000.
            webRequest.Timeout = _timeout * 1000;
            if (!string.IsNullOrEmpty(verb))
            {
                webRequest.Method = verb;
            }
            // The manager is asked twice, once for the check and once for the value, so a manager
            // that computes its header on each call does that work twice here; an empty header
            // means no Authorization is sent.
            if (!string.IsNullOrEmpty(_authenticationManager.GetAuthenticationHeader()))
            {
                webRequest.Headers["Authorization"] = _authenticationManager.GetAuthenticationHeader();
            }
            // The body is written while the request is being created, so ContentLength must be set
            // before GetRequestStream; an empty body sends no content type or stream.
            if (!string.IsNullOrEmpty(requestBody))
            {
                var postData = Encoding.UTF8.GetBytes(requestBody);
                webRequest.ContentType = "application/json";
                webRequest.ContentLength = postData.Length;
                using (var requestStream = webRequest.GetRequestStream())
                    requestStream.Write(postData, 0, postData.Length);
            }

            // Timing goes to the console on every request.
            Console.WriteLine("CreateRequest took in ms " + stopWatch.ElapsedMilliseconds.ToString());
            return webRequest;
        }

        private string GetResponse(HttpWebRequest request)
        {
            Stopwatch stopWatch = Stopwatch.StartNew();
            string response = string.Empty;
            try
            {
                using (var httpResponse = request.GetResponse())
                {
                    response = new StreamReader(httpResponse.GetResponseStream()).ReadToEnd();
                }
            }
            catch (WebException err)
            {
                // Failures with no response, such as a timeout or a refused connection, are
                // rethrown unchanged.
                if (err.Response == null)
                {
                    throw;
                }
                // An error response with a body is returned like a success, so callers get the
                // server's error JSON as the result; only an empty error body becomes a
                // SimpleHttpResponseException with the status code.
                using (var errorResponse = err.Response)
                {
                    response = new StreamReader(errorResponse.GetResponseStream()).ReadToEnd();
                    if (string.IsNullOrEmpty(response))
                    {
                        throw new SimpleHttpResponseException(((HttpWebResponse)errorResponse).StatusCode, $"Error. The web request was unsuccessful. Exception:\"{err}\".");
                    }
                }
                // Returning here skips the timing line below, so only successful responses are
                // timed.
                return response;
            }
            Console.WriteLine("GetResponse took in ms " + stopWatch.ElapsedMilliseconds.ToString());
            return response;
        }
    }
}
