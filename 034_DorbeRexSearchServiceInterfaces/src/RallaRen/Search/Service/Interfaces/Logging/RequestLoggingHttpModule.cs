/*
 * Logs HTTP requests and responses at trace level, and does nothing when tracing is off. When a
 * request begins, it reads the request body, removes any password element from the logged copy and
 * logs the method, URL, headers, cookies and body, masking any Authorization value. It also swaps
 * in a response filter that passes all output through while keeping a copy up to a size limit.
 * When the request ends, the same filter returns that copy as the logged response body, together
 * with the status, headers and cookies.
 */
using DorbeRex.Search.Logging;
using System;
using System.Collections.Specialized;
using System.IO;
using System.Text;
using System.Web;
using System.Web.Configuration;

namespace RallaRen.Search.Service.Interfaces.Logging
{
    public class RequestLoggingHttpModule : IHttpModule
    {
        private static readonly ILogger _logger = LogManager.GetLogger("HttpRequestsLogger");
        /// <summary>
        /// Most response bytes kept for the log; the RequestLogger.MessageBodySizeLimit app setting
        /// replaces it, and a missing or non-numeric setting keeps 65536.
        /// </summary>
        private readonly int _messageBodySizeLimit = 65536;

        public RequestLoggingHttpModule()
        {
            if (int.TryParse(WebConfigurationManager.AppSettings["RequestLogger.MessageBodySizeLimit"], out var messageBodySizeLimit))
            {
                _messageBodySizeLimit = messageBodySizeLimit;
            }
        }

        public void Init(HttpApplication context)
        {
            context.BeginRequest += OnBeginRequest;
            context.EndRequest += OnEndRequest;
        }

        public void Dispose() { }


        private void OnBeginRequest(object sender, EventArgs e)
        {
            if (!_logger.IsTraceEnabled)
            {
                return;
            }

            var application = (HttpApplication)sender;

            // The interceptor installed here is what OnEndRequest later reads back through
            // response.Filter.ToString.
            application.Response.Filter = new StreamInterceptor(application.Response.Filter, _messageBodySizeLimit);

            var request = application.Context.Request;
            var bodyBytes = new byte[request.InputStream.Length];
            request.InputStream.Read(bodyBytes, 0, bodyBytes.Length);
            // Rewinding lets the request's own handlers read the body from the start after it has
            // been read here.
            request.InputStream.Position = 0;

            var bodyString = Encoding.ASCII.GetString(bodyBytes);
            // Text from <password> through the end of </password> (11 characters) is cut out; if
            // the closing tag is missing, everything after the opening tag is dropped too.
            var passwordStart = bodyString.IndexOf("<password>");
            if(passwordStart > -1)
            {
                var passwordEnd = bodyString.IndexOf("</password>", passwordStart);

                var before = bodyString.Substring(0, passwordStart);
                var after = passwordEnd > -1 ? bodyString.Substring(passwordEnd + 11) : string.Empty;
                bodyString = before + after;
            }

            _logger.Trace("\tMethod: {0}\r\n\tURL: {1}\r\n\tHeaders: {2}\r\n\tCookies: {3}\r\n\tBody: {4}",
                request.HttpMethod, request.RawUrl, CollectionToString(request.Headers), CollectionToString(request.Cookies), bodyString);
        }  

        private void OnEndRequest(object sender, EventArgs e)
        {
            if (!_logger.IsTraceEnabled)
            {
                return;
            }

            var response = ((HttpApplication)sender).Context.Response;
            var bodyString = response.Filter.ToString();

            _logger.Trace("HTTP response sent. Status: {0} ({1}.{2}), headers: {3}, cookies: {4}, body: '{5}'.", 
                response.Status, response.StatusCode, response.SubStatusCode,
                CollectionToString(response.Headers), CollectionToString(response.Cookies), bodyString);
        }


        /// <summary>
        /// Renders a header or cookie collection as "['Host': 'x', 'Authorization': '***']"; an
        /// Authorization key in any letter case has its value masked.
        /// </summary>
        private string CollectionToString(NameObjectCollectionBase collection)
        {
            var result = new StringBuilder();
            result.Append("[");

            for (var i = 0; i < collection.Count; i++)
            {
                if (i > 0)
                {
                    result.Append(", ");
                }

                var key = collection.Keys[i];
                // Header collections are NameValueCollections and cookie collections are
                // HttpCookieCollections; any other collection type yields a null value.
                var value = (collection as NameValueCollection)?[i] ?? ((collection as HttpCookieCollection)?[i].Value);
                if (string.Equals(key, "Authorization", StringComparison.OrdinalIgnoreCase))
                {
                    value = "***";
                }
                result.Append($"'{key}': '{value}'");
            }

            result.Append("]");

            return result.ToString();
        }

        private string GetValue(NameValueCollection collection, int index)
        {
            return collection[index];
        }

        private string GetValue(HttpCookieCollection collection, int index)
        {
            return collection[index].Value;
        }


        /// <summary>
        /// Response filter that forwards every write to the wrapped stream unchanged and keeps a
        /// copy of only the first bytes, up to the limit, for logging.
        /// </summary>
        private class StreamInterceptor : Stream
        {
            private readonly Stream _originalStream;
            private readonly MemoryStream _bufferStream = new MemoryStream();
            private readonly int _bufferLimit;
            private bool _bufferLimitReached;

            public StreamInterceptor(Stream stream, int bufferLimit)
            {
                _originalStream = stream;
                _bufferLimit = bufferLimit;
            }

            public override void Flush()
            {
                _originalStream.Flush();
            }

            public override int Read(byte[] buffer, int offset, int count)
            {
                return _originalStream.Read(buffer, offset, count);
            }

            public override void Write(byte[] buffer, int offset, int count)
            {
                // With a 65536-byte limit, 65000 bytes already kept and a 1000-byte write, only
                // 536 bytes are copied and the truncation flag is set; the full 1000 bytes still
                // go to the client.
                var chunkSize = Math.Min(count, _bufferLimit - (int)_bufferStream.Length);
                if(chunkSize < count)
                {
                    _bufferLimitReached = true;
                }

                _bufferStream.Write(buffer, offset, chunkSize);

                _originalStream.Write(buffer, offset, count);
            }

            public override string ToString()
            {
                // The kept bytes are decoded as UTF-8, and "..." is added when the body was longer
                // than the limit.
                var str = Encoding.UTF8.GetString(_bufferStream.ToArray());
                if (_bufferLimitReached)
                {
                    str += "...";
                }

                return str;
            }

            public override bool CanRead => _originalStream.CanRead;
            public override bool CanSeek => _originalStream.CanSeek;
            public override bool CanWrite => _originalStream.CanWrite;

            public override long Seek(long offset, SeekOrigin origin)
            {
                return _originalStream.Seek(offset, origin);
            }

            public override void SetLength(long value)
            {
                _originalStream.SetLength(value);
            }

            public override long Length => _originalStream.Length;
            public override long Position
            {
                get { return _originalStream.Position; }
                set { _originalStream.Position = value; }
            }
        }
    }
}
