/*
 * Holds one cached access token together with the time it expires.
 */
#nullable enable

using System;

namespace DorbeRex.Toolkit.Common.TokenProvider
{
    public class AccessTokenCacheItem
    {
		public string? AccessToken { get; set; }
        public DateTimeOffset ExpiresOn { get; set; }
    }
}
