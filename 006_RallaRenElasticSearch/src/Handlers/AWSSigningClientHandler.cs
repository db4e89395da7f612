/*
 * Signs each outgoing HTTP request with AWS Signature Version 4 before passing it on to the
 * underlying HttpClientHandler. SendAsync calls SetAuthorizationString, which works in four
 * stages: it completes the Host or :authority header and x-amz-date, hashes a canonical form of
 * the request, builds the string to sign, and signs it with a key derived from the secret. The
 * result is written to the Authorization header. The four credential fields are set once in the
 * constructor and read on every request. Header completion must come first, because every header
 * on the request, including the ones added there, becomes part of the signature.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace RallaRen.ElasticSearch.Handlers
{
    public class AWSSigningClientHandler : ElasticClientHandlerBase
    {
        /// <summary>
        /// Used both as the scheme of the Authorization header and as the first line of the string
        /// to sign.
        /// </summary>
        private const string _algorithm = "AWS4-HMAC-SHA256";

        private string _service;
        private string _region;
        private string _accessKey;
        private string _secretAccessKey;

        public AWSSigningClientHandler(string service, string region, string accessKey, string secretAccessKey)
        {
            _service = service;
            _region = region;
            _accessKey = accessKey;
            _secretAccessKey = secretAccessKey;
        }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            SetAuthorizationString(request);
            return base.SendAsync(request, cancellationToken);
        }

        /// <summary>
        /// Joins the four credential values with "_" and hashes the result, so two handlers built
        /// from identical values report the same hash.
        /// </summary>
        public override int CredentialsHash => (_service + "_" + _region + "_" + _accessKey + "_" + _secretAccessKey).GetHashCode();

        /// <summary>
        /// True tells HttpClientBasedClient not to put a default Authorization header on the
        /// client, since each request is signed here instead.
        /// </summary>
        public override bool HasAuthenticationSet => true;

        public override AuthenticationHeaderValue GetAuthenticationHeader()
        {
            // HttpClientBasedClient asks for this header only when HasAuthenticationSet is false,
            // which it never is for this handler.
            throw new System.NotSupportedException();
        }

        public void SetAuthorizationString(HttpRequestMessage request)
        {
            string credentialScope;
            // Must run before the date is read and before canonicalization: it supplies x-amz-date
            // when absent, and the Host or :authority header it adds becomes one of the signed
            // headers.
            EnsureNecessaryHeaders(request);
            // The date for the credential scope and key derivation is read back from the first
            // x-amz-date value, so a header the caller set in advance is used rather than
            // replaced.
            var date = DateTime.ParseExact(new List<string>(request.Headers.GetValues("x-amz-date"))[0],
              "yyyyMMddTHHmmssZ", null).ToUniversalTime();

            //1. Create the canonical request
            var signedHeaders = string.Empty;
            // Returns the hex SHA-256 of the canonical request, not the request text, and fills
            // signedHeaders for the Authorization header.
            string sha256HashedCanonicalRequest = CreateCanonicalRequestForSignatureV4(request, out signedHeaders);

            //2. Create the string to sign
            string stringToSign = CreateStringToSignForSignatureV4(sha256HashedCanonicalRequest, _algorithm, date, _region, _service, out credentialScope);

            //3. Generate the AWS Signature Version 4
            string awsSignatureV4 = CalculateSignatureForAWSSignatureV4(stringToSign, _secretAccessKey, date, _region, _service);

            //4. Add the Authentication string to the Http request headers
            AddSignatureToHttpRequest(awsSignatureV4, _algorithm, _accessKey, credentialScope, signedHeaders, request);
        }

        private string CreateCanonicalRequestForSignatureV4(HttpRequestMessage requestMessage, out string signedHeaders)
        {
            string method = requestMessage.Method.ToString();
            // Uri.Segments keeps the trailing slash on each segment, so a segment such as "idx/"
            // becomes EscapeDataString("idx") + "/". The root "/" and a final segment without a
            // slash pass through unchanged. Example: "/idx/_doc/1" gives "/", "idx/", "_doc/",
            // "1", which join back to "/idx/_doc/1".
            string canonicalPath = string.Join("", requestMessage.RequestUri.Segments.Select(s => s.EndsWith("/") && s.Length > 1 ? Uri.EscapeDataString(s.TrimEnd('/')) + "/" : s));
            // An empty query splits into a single empty part, which the length check below skips,
            // so the canonical query is then the empty string.
            string[] canonicalQueries = requestMessage.RequestUri.Query.TrimStart('?').Split('&');       //get the query string
            // Ordinal ordering of the whole "name=value" strings sorts parameters by name, and a
            // repeated identical pair collapses to one entry; e.g. "?size=10&from=0" becomes
            // "from=0&size=10".
            var canonicalQuerySet = new SortedSet<string>(StringComparer.Ordinal);
            foreach (string query in canonicalQueries)
            {
                if (query.Length != 0)
                {
                    // A query part with no "=" gives an index of -1 and is taken as a name with an empty value.
                    int idx = query.IndexOf('=');
                    // Unescaping and then escaping again normalizes the encoding, so raw and
                    // already-escaped forms give the same text; an "=" inside a value ends up as
                    // "%3D".
                    string escapedName = Uri.EscapeDataString(Uri.UnescapeDataString((idx < 0 ? query : query.Substring(0, idx)).Replace("=", "%3D")));
                    string escapedValue = Uri.EscapeDataString(Uri.UnescapeDataString((idx < 0 ? string.Empty : query.Substring(idx + 1)).Replace("=", "%3D")));

                    canonicalQuerySet.Add(escapedName + "=" + escapedValue);
                }
            }
            string canonicalQuery = String.Join("&", canonicalQuerySet);

            string canonicalHeaders = "";
            var signedHeadersList = new SortedSet<string>(StringComparer.Ordinal);
            var sortedHeaderList = new SortedSet<string>(StringComparer.Ordinal);
            // Request and content headers feed the same two sets, so their names are lowercased
            // and sorted together; content headers such as Content-Type are signed only when the
            // request has content.
            PopulateHeaderLists(requestMessage.Headers, signedHeadersList, sortedHeaderList);
            if (requestMessage.Content != null)
            {
                PopulateHeaderLists(requestMessage.Content.Headers, signedHeadersList, sortedHeaderList);
            }
            // Each entry already ends in "\n", so entries are joined with nothing; the "\n" added
            // in the canonical request then leaves an empty line before the signed header names.
            canonicalHeaders = string.Join("", sortedHeaderList);      //get the header values

            signedHeaders = string.Join(";", signedHeadersList);         //get the header keys

            // Blocks while the body is read as a string; without content, the hash of the empty
            // string is used.
            var payload = requestMessage.Content != null ? requestMessage.Content.ReadAsStringAsync().GetAwaiter().GetResult() : string.Empty;
            string requestPayload = GetSha256HexEncodedHash(payload);

            // Six parts joined by "\n": method, path, query, headers, signed header names and
            // payload hash.
            var canonicalRequest = method + "\n" + canonicalPath + "\n" + canonicalQuery + "\n" + canonicalHeaders + "\n" + signedHeaders + "\n" + requestPayload;

            return GetSha256HexEncodedHash(canonicalRequest);
        }

        private string CreateStringToSignForSignatureV4(string sha256HashedCanonicalRequest, string algorithm, DateTime datetime, string region, string service, out string credentialScope)
        {
            string formattedDateTime = datetime.ToString("yyyyMMddTHHmmssZ");
            // The scope uses only the day part of the same date. The returned string has four
            // lines: algorithm, timestamp, scope and the canonical-request hash.
            credentialScope = datetime.ToString("yyyyMMdd") + "/" + region + "/" + service + "/aws4_request";
            return algorithm + "\n" + formattedDateTime + "\n" + credentialScope + "\n" + sha256HashedCanonicalRequest;

        }

        private string CalculateSignatureForAWSSignatureV4(string stringToSign, string secretAccessKey, DateTime date, string region, string service)
        {
            byte[] kha, khaDate, khaRegion, khaService, khaSigning;

            // The secret prefixed with "AWS4" keys an HMAC of the day, and each result keys the
            // next HMAC: region, then service, then "aws4_request". The final key signs the string
            // to sign. Day, region and service must match the scope sent in the header.
            kha = Encoding.UTF8.GetBytes(("AWS4" + secretAccessKey).ToCharArray());
            khaDate = HmacSHA256(kha, date.ToString("yyyyMMdd"));
            khaRegion = HmacSHA256(khaDate, region);
            khaService = HmacSHA256(khaRegion, service);
            khaSigning = HmacSHA256(khaService, "aws4_request");

            byte[] signature = HmacSHA256(khaSigning, stringToSign);

            //Convert signature to string
            StringBuilder signatureHeader = new StringBuilder(signature.Length * 2);
            // The 32-byte HMAC becomes 64 lowercase hex characters.
            for (int i = 0; i < signature.Length; i++)
            {
                signatureHeader.Append(signature[i].ToString("x2"));
            }

            return signatureHeader.ToString();
        }

        private void AddSignatureToHttpRequest(string awsSignatureV4, string algorithm, string accessKey, string credentialscope, string signedHeaders, HttpRequestMessage request)
        {
            // Replaces any Authorization header already on the request. The value reads
            // "AWS4-HMAC-SHA256 Credential=<access key>/<scope>, SignedHeaders=<names>,
            // Signature=<hex>".
            request.Headers.Authorization = new AuthenticationHeaderValue(algorithm, "Credential=" + accessKey + "/" + credentialscope + ", SignedHeaders=" + signedHeaders + ", Signature=" + awsSignatureV4);
        }

        /// <summary>
        /// Virtual so that a subclass can change which headers are added before signing.
        /// </summary>
        protected virtual void EnsureNecessaryHeaders(HttpRequestMessage request)
        {
            // HTTP/2 requests get ":authority" and HTTP/1.1 requests get "Host", each holding
            // RequestUri.Authority, which includes a non-default port, e.g. "localhost:9200".
            // Other versions, such as 1.0, get neither header.
            switch (request.Version.Major)
            {
                case 2:
                    if (!request.Headers.Contains(":authority"))
                    {
                        request.Headers.Add(":authority", request.RequestUri.Authority);
                    }
                    break;
                default:
                    if (request.Version.Major == 1 && request.Version.Minor == 1)
                    {
                        if (!request.Headers.Contains("Host"))
                            request.Headers.Add("Host", request.RequestUri.Authority);
                    }
                    break;
            }

            // An existing x-amz-date is kept. Otherwise the request's Date header is formatted and
            // used when set, with the current UTC time as the fallback.
            if (!request.Headers.Contains("x-amz-date"))
            {
                if (!request.Headers.Date.HasValue)
                {
                    request.Headers.Add("x-amz-date", DateTime.UtcNow.ToString("yyyyMMddTHHmmssZ"));
                }
                else
                {
                    var formattedDate = request.Headers.Date.Value.ToString("yyyyMMddTHHmmssZ");
                    request.Headers.Add("x-amz-date", formattedDate);
                }
            }
        }

        /// <summary>
        /// Creates a new HMAC-SHA256 on each call, keyed with the given bytes, over the UTF-8 bytes
        /// of data.
        /// </summary>
        private byte[] HmacSHA256(byte[] key, string data)
        {
            KeyedHashAlgorithm kha = KeyedHashAlgorithm.Create("HmacSHA256");
            kha.Key = key;
            return kha.ComputeHash(Encoding.UTF8.GetBytes(data));
        }

        private void PopulateHeaderLists(HttpHeaders headers, SortedSet<string> signedHeadersList, SortedSet<string> sortedHeaderList)
        {
            // "\s\s+" matches only runs of two or more whitespace characters, so a single tab or
            // space inside a value is kept.
            Regex multiSpaceRegex = new Regex("\\s\\s+");
            foreach (var key in headers)
            {
                var keyInLower = key.Key.ToLower();
                // Names go into a SortedSet, so a name seen in both the request and content
                // headers is listed once.
                signedHeadersList.Add(keyInLower);
                //remove whitespaces from value,if there are any
                var values = new List<string>();
                foreach (var header in key.Value)
                {
                    // Each value is trimmed and its inner whitespace runs collapsed to one space,
                    // e.g. "  a   b " becomes "a b"; several values of one header are then joined
                    // with ",".
                    values.Add(multiSpaceRegex.Replace(header.ToString().Trim(), " "));
                }
                var canonicalizedValues = String.Join(",", values);
                sortedHeaderList.Add(keyInLower + ":" + canonicalizedValues + "\n");
            }
        }

        private string GetSha256HexEncodedHash(string input)
        {
            // Returns the SHA-256 of the UTF-8 bytes as 64 lowercase hex characters; used for both
            // the payload hash and the canonical-request hash.
            SHA256Managed sha256Managed = new SHA256Managed();
            byte[] sha256Hash = sha256Managed.ComputeHash(Encoding.UTF8.GetBytes(input));
            StringBuilder sha256Stringbuilder = new StringBuilder(sha256Hash.Length * 2);
            for (int i = 0; i < sha256Hash.Length; i++)
            {
                sha256Stringbuilder.Append(sha256Hash[i].ToString("x2"));
            };
            return sha256Stringbuilder.ToString();
        }
    }
}
