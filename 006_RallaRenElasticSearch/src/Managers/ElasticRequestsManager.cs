/*
 * Turns a method, a relative path, a body and query parameters into a single call on the web
 * client chosen by WebClientFactory, and returns the raw response text. The Elasticsearch address
 * from the settings is kept on the ElasticAddress property for callers.
 */
using RallaRen.Elasticsearch.Factories;
using RallaRen.Elasticsearch.Helpers;
using RallaRen.Elasticsearch.Interfaces;
using RallaRen.Elasticsearch.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace RallaRen.Elasticsearch.Managers
{
    public class ElasticRequestsManager : IElasticRequestsManager
    {
        public string ElasticAddress { get; set; }
        private IWebClient _webClient;

        public ElasticRequestsManager(ElasticConnectionSettings elasticConnectionSettings)
        {
            _webClient = WebClientFactory.GetWebClient(elasticConnectionSettings);
            ElasticAddress = elasticConnectionSettings.Address;
        }

        public string DoWebRequest(ElasticMethod method, string relativeUrl = "", 
            string body = "", Dictionary<string, string> additionalUrlQueryParameters = null)
        {
            string rawResponse = string.Empty;

            // A missing leading slash is added, so "_search" becomes "/_search"; an empty or null
            // path is left as it is.
            if (!(string.IsNullOrEmpty(relativeUrl)) && !relativeUrl.StartsWith("/"))
            {
                relativeUrl = "/" + relativeUrl;
            }

            if (additionalUrlQueryParameters != null && additionalUrlQueryParameters.Count > 0)
            {
                // Values are URL-encoded but keys are not; for example {"q": "a b", "size": "10"}
                // on "/_search" gives "/_search?q=a+b&size=10".
                string additionalParamsString = string.Join("&", additionalUrlQueryParameters
                    .Select(x => x.Key + "=" + System.Web.HttpUtility.UrlEncode(x.Value)));

                relativeUrl = $"{relativeUrl}?{additionalParamsString}";
            }

            // A method outside these five cases sends nothing and returns an empty string.
            switch (method)
            {
                case (ElasticMethod.GET):
                    rawResponse = DoGet(relativeUrl);
                    break;
                case (ElasticMethod.DELETE):
                    rawResponse = DoDelete(relativeUrl);
                    break;
                case (ElasticMethod.PUT):
                    rawResponse = DoPut(relativeUrl, body);
                    break;
                case (ElasticMethod.POST):
                    rawResponse = DoPost(relativeUrl, body);
                    break;
                case (ElasticMethod.HEAD):
                    rawResponse = DoHead(relativeUrl);
                    break;
            }

            return rawResponse;
        }

        private string DoGet(string relativeUrl)
        {
            // The web client's members return the response text as a string rather than a task, so
            // each helper hands that text straight back.
            return _webClient.GetStringAsync(relativeUrl);
        }

        private string DoPost(string relativeUrl, string requestBody)
        {
            return _webClient.PostAsync(relativeUrl, requestBody);
        }

        private string DoPut(string relativeUrl, string requestBody)
        {
            return _webClient.PutAsync(relativeUrl, requestBody);
        }

        private string DoDelete(string relativeUrl)
        {
            return _webClient.DeleteAsync(relativeUrl);
        }

        private string DoHead(string relativeUrl)
        {
            // HEAD is sent through the client's SendAsync with only the path, since it carries no
            // body.
            return _webClient.SendAsync(relativeUrl);
        }
    }
}
