/*
 * Signs each outgoing request for the HMAC check in HMACAuthenticationAttribute. It hashes the
 * body and joins the client id, method, lowercased URL-encoded path and query, Unix timestamp, a
 * fresh nonce and the body hash. It signs that with the shared secret and puts the id, signature,
 * nonce and timestamp in the Authorization header.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web;

namespace RallaRen.Search.Security.HMAC
{
    public class HMACDelegatingHandler : DelegatingHandler
    {
        private readonly string _clientId;
        private readonly byte[] _clientSecret;

        public HMACDelegatingHandler(string clientId, byte[] clientSecret)
        {
            _clientId = clientId;
            _clientSecret = clientSecret;
        }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // Calculate UTC time
            string requestContentBase64String = string.Empty;
            // Lowercasing before encoding must match the server, which builds its string the same
            // way.
            var uri = HttpUtility.UrlEncode(request.RequestUri.PathAndQuery.ToLower());
            var httpMethod = request.Method.Method;
            // Seconds since the Unix epoch; the server rejects a request more than 300 seconds
            // older than its own clock.
            var requestTimeStamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString();
            // A new nonce for each request; the server refuses a nonce it has seen within the last
            // 300 seconds.
            var nonce = Guid.NewGuid().ToString("N");

            if (request.Content != null)
            {
                // Reads the whole body into memory to hash it. A zero-length body is signed with an
                // empty string, as the server reads it.
                byte[] content = request.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult();
                using (var sha256 = SHA256.Create())
                {
                    var hash = sha256.ComputeHash(content);
                    requestContentBase64String = content.Length != 0 ? Convert.ToBase64String(hash) : string.Empty;
                }
            }

            var data = $"{_clientId}{httpMethod}{uri}{requestTimeStamp}{nonce}{requestContentBase64String}";
            var dataBytes = Encoding.UTF8.GetBytes(data);
            using (var hmac = new HMACSHA256(_clientSecret))
            {
                //Generating the hashed token.
                var hashBytes = hmac.ComputeHash(dataBytes);
                var hashedSignature = Convert.ToBase64String(hashBytes);
                // The server splits this value on ':' and needs exactly four parts, so the client
                // id must contain no colon.
                request.Headers.Authorization = new AuthenticationHeaderValue(HMACAuthenticationAttribute.HmacHeaderName, $"{_clientId}:{hashedSignature}:{nonce}:{requestTimeStamp}");
            }

            return base.SendAsync(request, cancellationToken);
        }
    }
}
