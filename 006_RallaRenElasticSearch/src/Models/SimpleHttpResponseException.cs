using System;
using System.Net;

namespace RallaRen.Elasticsearch.Models
{
    /// <summary>
    /// An unsuccessful HTTP answer: its status code, and the message the web client builds from
    /// the answer's body.
    /// </summary>
    public class SimpleHttpResponseException : Exception
    {
        public HttpStatusCode StatusCode { get; private set; }

        public SimpleHttpResponseException(HttpStatusCode statusCode, string content) : base(content)
        {
            StatusCode = statusCode;
        }
    }
}
