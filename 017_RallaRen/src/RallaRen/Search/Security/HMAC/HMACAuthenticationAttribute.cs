using DorbeRex.Search.Logging;
using System;
using System.Configuration;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.Caching;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http;
using System.Web.Http.Filters;
using System.Web.Http.Results;
using DorbeRex.Search.DataAccess;
using DorbeRex.Search.DataAccess.Providers;

namespace RallaRen.Search.Security.HMAC
{
    /// <summary>
    /// HMAC Authentication Attribute
    /// </summary>
    public class HMACAuthenticationAttribute : Attribute, IAuthenticationFilter
    {
        internal const string HmacHeaderName = "hmacauth";

        private static readonly ILogger _logger =
            LogManager.GetLogger(typeof(HMACAuthenticationAttribute));

        /// <summary>
        /// Built on first use and shared by all requests; PublicationOnly does not cache a failed
        /// read, so a later request retries the configuration database.
        /// </summary>
        private static readonly Lazy<AuthorizedApplications> AuthorizedApplications = new Lazy<AuthorizedApplications>(() =>
        {
            var connectionString = ConfigurationManager.AppSettings["ConfigurationDatabaseConnectionString"];
            var dalServiceFactory = new SecuredDalServiceFactory(connectionString);

            return new AuthorizedApplications(dalServiceFactory.GetConfigurationService());
        }, LazyThreadSafetyMode.PublicationOnly);

        /// <summary>
        /// The same value is both the largest accepted age of a request and how long a nonce stays
        /// cached. This keeps a replay inside the window detectable.
        /// </summary>
        private const long requestMaxAgeInSeconds = 300; // 5 minutes

        public Task AuthenticateAsync(HttpAuthenticationContext context, CancellationToken cancellationToken)
        {
            var result = GetCredentials(context);
            // The four parts are passed in header order: client id, signature, nonce, timestamp.
            if (result == null || !ValidateRequest(context.Request, result[0], result[1], result[2], result[3]))
                context.ErrorResult = new UnauthorizedResult(new AuthenticationHeaderValue[0], context.Request);

            return Task.FromResult(0);
        }

        //authorization header format 
        //Authorization: hmac app_id:request_signature:nonce:time_stamp
        private string[] GetCredentials(HttpAuthenticationContext context)
        {
            var req = context.Request;
            if (req.Headers.Authorization == null ||
                !HmacHeaderName.Equals(req.Headers.Authorization.Scheme, StringComparison.OrdinalIgnoreCase))
            {
                _logger.Warn("HTTP header did not contain authorization header for HMAC authentication.");
                return null;
            }

            var header = req.Headers.Authorization.Parameter;
            // A colon inside any field would change the part count and cause rejection. The
            // signature is Base64 and the nonce and timestamp contain no colons, so well-formed
            // headers split into exactly four.
            var headerArray = header.Split(':');
            if (headerArray.Length != 4)
            {
                _logger.Warn("HTTP header indicated HMAC authentication, but authorization value was in invalid format.");
                return null;
            }

            return headerArray;
        }

        public Task ChallengeAsync(HttpAuthenticationChallengeContext context, CancellationToken cancellationToken)
        {
            return Task.FromResult(0);
        }

        public bool AllowMultiple => false;

        //Validating the request
        private bool ValidateRequest(HttpRequestMessage req, string clientId, string requestBase64Signature, string nonce, string requestTimeStamp)
        {
            // Find the shared secret (private key) for the application with the received client id.
            // If we didn't find the shared secret for the received APIKey, the application is unauthorized.
            var sharedSecret = AuthorizedApplications.Value.GetClientSecret(clientId);
            if (sharedSecret == null)
            {
                _logger.Warn("Request is unathorized (Application with the received client id ('" + clientId + "') was not found)");
                return false;
            }

            // Rejection is checked before the signature, so a new nonce is cached only after the
            // age check passes but before the signature is verified.
            if (IsRequestReplayedOrTooOld(nonce, requestTimeStamp))
            {
                return false;
            }

            // Hash the content of the request payload using SHA256.
            var hash = ComputeHash(req.Content);

            // Convert the content hash to a Base64 string.
            var requestContentBase64String = hash != null ? Convert.ToBase64String(hash) : "";

            // Get various request parameters.
            var uri = HttpUtility.UrlEncode(req.RequestUri.PathAndQuery.ToLower());
            // The signed string must be built exactly as HMACDelegatingHandler builds it: same
            // field order, lower-cased and URL-encoded PathAndQuery, and an empty string for an
            // empty body.
            var httpMethod = req.Method.Method;

            // Create the raw un-hashed signature string, which consists of the concatenated string all the parameters.
            var data = $"{clientId}{httpMethod}{uri}{requestTimeStamp}{nonce}{requestContentBase64String}";
            var dataBytes = Encoding.UTF8.GetBytes(data);

            // Validate the signature.
            byte[] signatureBytes;
            using (var hmac = new HMACSHA256(sharedSecret))
            {
                signatureBytes = hmac.ComputeHash(dataBytes);
            }

            // Ordinal comparison, because Base64 is case-sensitive.
            if (!FixedTimeEquals(requestBase64Signature, Convert.ToBase64String(signatureBytes)))
            {
                _logger.Warn("Request is unathorized (Request signature does not match)");
                return false;
            }

            return true;
        }

        private static bool FixedTimeEquals(string a, string b)
        {
            if (a.Length != b.Length)
                return false;

            var diff = 0;
            for (var i = 0; i < a.Length; i++)
                diff |= a[i] ^ b[i];
            return diff == 0;
        }

        /// <summary>
        /// Check that the request was sent recently, and that this nonce has not been used before.
        /// </summary>
        /// <param name="nonce"></param>
        /// <param name="requestTimeStamp"></param>
        /// <returns></returns>
        private bool IsRequestReplayedOrTooOld(string nonce, string requestTimeStamp)
        {
            // Nonces live in the process-wide default cache, so replays are detected only within
            // this process and only until the entry expires.
            var cachedNonce = MemoryCache.Default.Contains(nonce);

            if (cachedNonce)
            {
                _logger.Warn("Request is unathorized (Same nonce was played back)");
                return true;
            }

            var nowTime = DateTimeOffset.UtcNow;
            var rightNow = nowTime.ToUnixTimeSeconds();
            // A non-numeric timestamp throws a FormatException here instead of returning a
            // rejection.
            var requestTime = Convert.ToInt64(requestTimeStamp);

            // A future timestamp gives a negative age and passes; only requests older than the
            // limit are rejected. For example, now 1000 and timestamp 650 gives 350 > 300, which
            // is rejected.
            var totalSeconds = rightNow - requestTime;


            if (totalSeconds > requestMaxAgeInSeconds)
            {
                _logger.Warn($"Request is unathorized (Timestamp is too old) - Request timestamp: {requestTimeStamp}, UtcNow: {rightNow}");
                return true;
            }

            // Add does nothing if the key appeared meanwhile, so two concurrent requests with the
            // same nonce can both pass the Contains check above.
            MemoryCache.Default.Add(nonce, requestTimeStamp, nowTime.AddSeconds(requestMaxAgeInSeconds));
            return false;
        }

        private static byte[] ComputeHash(HttpContent httpContent)
        {
            using (SHA256 sha256 = SHA256.Create())
            {
                byte[] hash = null;
                var content = httpContent.ReadAsByteArrayAsync().GetAwaiter().GetResult();
                // An empty body gives a null hash, which the caller turns into an empty string to
                // match the sender, which signs an empty or absent body with an empty string.
                if (content.Length != 0)
                {
                    hash = sha256.ComputeHash(content);
                }
                return hash;
            }
        }
    }
}
