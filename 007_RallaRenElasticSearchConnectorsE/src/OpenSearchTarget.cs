/*
 * Presents a plain OpenSearch destination by reusing ElasticTarget and changing only its discovery
 * screen. That screen replaces the parameter list with address and timeout and relabels the login
 * fields for OpenSearch. Index manager creation is inherited unchanged.
 */
using DorbeRex.Search.Common;
using DorbeRex.Search.Common.DynamicUi;
using DorbeRex.Search.DataAccess;
using System.Collections.Generic;

namespace RallaRen.ElasticSearch.ConnectorsExtension
{
    public class OpenSearchTarget : ElasticTarget
    {
        public OpenSearchTarget() : base() { }
        public OpenSearchTarget(ContentItem contentItem, IDalServiceFactory dalServiceFactory) : base(contentItem, dalServiceFactory) { }

        public override iDestinationExtensibleUI GetDiscoveryInfo()
        {
            var res = base.GetDiscoveryInfo();
            res.allowADOption = false;
            res.allowEveryoneOption = false;
            res.allowNativeOption = false;

            // This list replaces whatever StringParameters the base produced, so any parameter
            // that only the base declared is no longer shown for this target.
            res.StringParameters = new List<StringParameter>
            {
                new StringParameter() { Id = "ElasticUrl", Description = "Enter the OpenSearch address.The target index will be created from the content title", Prompt = "OpenSearch address", Required = true },                
                new StringParameter() { Id = "ElasticConnection", Description = "Enter the maximum time allowed to establish a connection with the client (seconds).", Prompt = "OpenSearch connection timeout", Required = false }
            };

            // Login stays enabled, so the login and password fields are shown, only with
            // OpenSearch wording.
            res.Login = true;
            res.LoginPrompt = "OpenSearch Login";
            res.LoginDesc = "Password";
            
            return res;
        }
    }
}
