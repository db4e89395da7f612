/*
 * Carries the body text and case-insensitive header map that OktaHttpClient.Send returns for a
 * successful call.
 */
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using DorbeRex.Search.Logging;

namespace RallaRen.Search.Security.OktaDirectory
{
    public class OktaResponse
    {
        public string Content { get; set; }
        public Dictionary<string, string> Headers { get; set; }
    }
}
