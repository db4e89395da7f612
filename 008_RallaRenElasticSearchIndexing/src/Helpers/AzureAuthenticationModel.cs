/*
 * Carries the Azure AD settings that AuthenticationProvider needs, as read-only fields visible
 * only inside this assembly.
 */
using DorbeRex.Search.Common;

namespace RallaRen.ElasticSearch.Indexing.Helpers
{
    public class AzureAuthenticationModel
    {
        internal readonly string AzureTenant;
        internal readonly string AppId;
        internal readonly string SecretValue;
        internal readonly string Scope;
        internal readonly string LoginEndpoint;  

        /// <summary>
        /// The login argument becomes AppId and password becomes SecretValue, which is used as the
        /// client secret.
        /// </summary>
        public AzureAuthenticationModel(string azureTenant, string login, string password, string msLoginEndpoint, string azureScope)
        {
            AzureTenant = azureTenant;
            AppId = login;
            SecretValue = password;
            LoginEndpoint = msLoginEndpoint;
            Scope = azureScope;
        }
    }
}
