/*
 * Adds a synchronous token getter, with optional forced reauthentication, to Kiota's
 * IAccessTokenProvider.
 */
#nullable enable

using Microsoft.Kiota.Abstractions.Authentication;

namespace DorbeRex.Toolkit.Common.TokenProvider
{
    public interface ITokenProvider : IAccessTokenProvider
    {
        string GetAccessToken(bool forceReauthentication = false);
    }
}
