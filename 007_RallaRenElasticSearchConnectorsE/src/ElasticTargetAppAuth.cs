/*
 * Configures an Elastic destination that authenticates with an Azure application identity instead
 * of basic credentials. GetDiscoveryInfo asks for URL, timeout, tenant, scope and login endpoint,
 * and relabels the login and password fields as application ID and secret. CreateIndexManager
 * reads these back through the private properties and chooses between token-based and plain
 * connection settings.
 */
using System.Collections.Generic;
using RallaRen.Elasticsearch.Models;
using RallaRen.ElasticSearch.Indexing.Helpers;
using RallaRen.ElasticSearch.Indexing.Managers;
using DorbeRex.Search.Common;
using DorbeRex.Search.Common.DynamicUi;
using DorbeRex.Search.DataAccess;

namespace RallaRen.ElasticSearch.ConnectorsExtension
{
    public class ElasticTargetAppAuth : ElasticTargetBase
    {
        public ElasticTargetAppAuth(ContentItem contentItem, IDalServiceFactory dalServiceFactory) : base(contentItem, dalServiceFactory) { }

        public ElasticTargetAppAuth() : base() { }

        public override iDestinationExtensibleUI GetDiscoveryInfo()
        {
            var res = base.GetDiscoveryInfo();
            res.allowADOption = false;
            res.allowEveryoneOption = false;
            res.allowNativeOption = false;
            // The Ids AzureTenant, AzureScope and MsLoginEndpoint must match the keys read by the
            // private properties below. MsLoginEndpoint carries a default value, so the user need
            // not type it.
            res.StringParameters = new List<StringParameter>
            {
                new StringParameter() { Id = "ElasticUrl", NumberOfLines = 1, IsMultiLine = false, Description = "Enter the Elastic URL that will be used to store the item data.The target index will be created from the content title", Prompt = "Elastic URL", Required = true},
                new StringParameter() { Id = "ElasticConnection", NumberOfLines = 1, IsMultiLine = false, Description = "Enter a global maximum time a connection may take for the Elastic client (seconds).", Prompt = "Elastic connection timeout", Required = false },
                new StringParameter() { Id = "AzureTenant", NumberOfLines = 1, IsMultiLine = false, Description = "Enter Azure Tenant. (example: contoso.onmicrosoft.com)", Prompt = "Tenant", Required = true },
                new StringParameter() { Id = "AzureScope", NumberOfLines = 1, IsMultiLine = false, Description = "Enter Azure Scope. (example: https://contoso.com/.default)", Prompt = "Azure Scope", Required = true },
                new StringParameter() { Id = "MsLoginEndpoint", NumberOfLines = 1, IsMultiLine = false, Description = "Enter Microsoft Login Endpoint. (example: https://login.microsoftonline.com)",  Prompt = "Microsoft Login Endpoint", Required = true, DefaultValue = "https://login.microsoftonline.com"}
            };


            // Login is set to false while the login and password prompts are still relabelled;
            // CreateIndexManager nonetheless reads Login and Password as the application ID and
            // secret.
            res.Login = false;
            res.LoginPrompt = "Application ID";
            res.PasswordPrompt = "App Secret Key";
            return res;
        }

        public override ElasticIndexManager CreateIndexManager(string elasticServerAddress, string indexName, int id, int timeout)
        {
            // The method starts with plain settings, so a missing tenant, application ID or secret
            // still yields a manager, just without token authentication.
            var elasticConnectionSettings = new ElasticConnectionSettings();
            // All three values must be non-empty. Scope and endpoint are not checked here, so
            // empty values for them are passed on as they are.
            if (!string.IsNullOrEmpty(AzureTenant) && !string.IsNullOrEmpty(Login) && !string.IsNullOrEmpty(Password))
            {
                var authenticationModel = new AzureAuthenticationModel(AzureTenant, Login, Password, MsLoginEndpoint, AzureScope);
                // The token is fetched through a delegate, so no request is made at this point.
                // Each call of the delegate builds a new AuthenticationProvider from the same
                // model.
                elasticConnectionSettings = new TokenBasedAuthenticationConnectionSettings(() => new AuthenticationProvider(authenticationModel).GetAccessToken());
            }
            // Address and timeout are set after the branch, so they apply to whichever settings
            // object was chosen.
            elasticConnectionSettings.Address = elasticServerAddress;
            elasticConnectionSettings.TimeoutInSeconds = timeout;
            return new ElasticIndexManager(indexName, id, elasticConnectionSettings);
        }
        
        /// <summary>
        /// Each of these properties reads the stored parameter on every access and converts it with
        /// CommonMethods.MyToString, so a changed value in DestItem shows on the next call.
        /// </summary>
        private string AzureTenant
        {
            get
            {
                object value = DestItem.CustomParameterValues["AzureTenant"];
                return CommonMethods.MyToString(value);
            }
        }
        
        private string AzureScope
        {
            get
            {
                object value = DestItem.CustomParameterValues["AzureScope"];
                return CommonMethods.MyToString(value);
            }
        }

        private string MsLoginEndpoint
        {
            get
            {
                object value = DestItem.CustomParameterValues["MsLoginEndpoint"];
                return CommonMethods.MyToString(value);
            }
        }
    }
}
