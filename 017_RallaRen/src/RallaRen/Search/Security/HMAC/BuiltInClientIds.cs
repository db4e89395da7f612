namespace RallaRen.Search.Security.HMAC
{
    /*
    The variables in this class are used as identifiers when calling authenticated REST APIs:
    - Authenticated APIs validate the requests based on a secret stored locally (managed separately for each client).
    - Client apps submitting requests must compute and sign request information using the secret, which is verfied by the API.

    Summary of what they do:
    1) Client makes HTTP request.
    2) Using the client id, the HMAC route handler locates the client's private key and finds a matching secret.
    3) The route handler also computes a hash of the request using the client's private key,
       which is compared to the signature sent with the request. If they are not equal, the client is unauthorized.
    Step 3 means that the client doesn't actually share its secret during the call (that would defeat the purpose),
    and both ends of the channel must be configured to use the same shared secret used for signing/verifying payloads.
    */

    /// <summary>
    /// Client identifiers for applications allowed to call authenticated REST APIs,
    /// used by idenatity verification system and by the registry of apps authorized to access it.
    /// Each built-in client has its own shared secret stored and managed in the "Authorized Applications" dictionary.
    /// </summary>
    public static class BuiltInClientIds
    {
        /// <summary>
        /// This value is the client id sent in the first field of the hmacauth header and used as
        /// the lookup key in AuthorizedApplications. Both sides must use the identical string.
        /// </summary>
        public static string QuartzServiceClient = "QuartzServiceClient";
    }
}
