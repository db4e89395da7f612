/*
 * Sends one request to an Elasticsearch address by method and relative URL, with optional extra
 * query parameters, and returns a string.
 */
using RallaRen.Elasticsearch.Models;
using System.Collections.Generic;

namespace RallaRen.Elasticsearch.Interfaces
{
    public interface IElasticRequestsManager
    {
        string DoWebRequest(ElasticMethod method, string relativeUrl, string body, Dictionary<string, string> additionalUrlQueryParameters = null);
        string ElasticAddress { get; set; }
    }
}
