using DorbeRex.Search.DataAccess;
using System.Collections.Generic;

namespace RallaRen.Search.Security.HMAC
{
    /// <summary>
    /// This is a registry of client applications that are allowed to access the APIs used in the framework.
    /// </summary>
    public class AuthorizedApplications
    {
        /// <summary>
        /// Keyed by client id with ordinal, case-sensitive string comparison, so ids must match
        /// exactly.
        /// </summary>
        private Dictionary<string, byte[]> _secretById;

        public AuthorizedApplications(IConfigurationService configurationService)
        {
            // Secrets are read once, at construction; later configuration changes are not seen by
            // this instance.
            _secretById = new Dictionary<string, byte[]>()
            {
                { BuiltInClientIds.QuartzServiceClient, configurationService.GetQuartzServiceClientSecret() },
            };
        }

        public byte[] GetClientSecret(string clientId)
        {
            byte[] secret;
            // An unknown client id leaves the secret null, and callers treat null as unauthorized.
            // A null clientId would throw here, because Dictionary rejects null keys.
            _secretById.TryGetValue(clientId, out secret);
            return secret;
        }
    }
}
