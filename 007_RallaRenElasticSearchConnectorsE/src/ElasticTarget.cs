/*
 * Describes the Elastic destination and creates its index manager. The discovery info disables the
 * AD, everyone and native options and exposes two string parameters: a required URL and an
 * optional connection timeout. Their ids are the keys OpensearchTargetBase's constructor reads
 * from the destination's custom parameters. The index manager gets basic authentication only when
 * both login and password are filled in.
 */
using System.Collections.Generic;
using DorbeRex.Search.DataAccess;
using DorbeRex.Search.Common;
using DorbeRex.Search.Common.DynamicUi;
using RallaRen.Elasticsearch.Models;
using RallaRen.ElasticSearch.Indexing.Managers;
using DorbeRex.Search.Logging;

namespace RallaRen.ElasticSearch.ConnectorsExtension
{
    public class ElasticTarget: ElasticTargetBase
    {
        #region Constructors

        public ElasticTarget(ContentItem contentItem, IDalServiceFactory dalServiceFactory) : base(contentItem, dalServiceFactory) { }
        public ElasticTarget() : base() { }
        #endregion

        #region Discovery info

        /// <summary>
        /// Starts from the base discovery info and replaces any StringParameters it set.
        /// </summary>
        public override iDestinationExtensibleUI GetDiscoveryInfo()
        {
            iDestinationExtensibleUI elasticDestination = base.GetDiscoveryInfo();

            elasticDestination.allowADOption = false;
            elasticDestination.allowEveryoneOption = false;
            elasticDestination.allowNativeOption = false;

            elasticDestination.StringParameters = new List<StringParameter>
            {
                new StringParameter()
                {
                    // These ids are lookup keys into DestItem.CustomParameterValues, so renaming
                    // one breaks the code that reads it.
                    Id = "ElasticUrl",
                    NumberOfLines = 1,
                    IsMultiLine = false,
                    Description = "Enter the Elastic URL that will be used to store the item data.The target index will be created from the content title",
                    Prompt = "Elastic URL",
                    Required = true
                },
                new StringParameter()
                {
                    Id = "ElasticConnection",
                    NumberOfLines = 1,
                    IsMultiLine = false,
                    Description = "Enter the maximum time allowed to establish a connection with the Elastic client (seconds).",
                    Prompt = "Elastic connection timeout",
                    Required = false
                }
            };
            elasticDestination.Login = false;
            elasticDestination.LoginDesc = "Note: These are the user credentials that will be used to access the Elastic Server." +
                        " If the Elastic Server does not use authentication these fields can be left empty.";
            elasticDestination.LoginPrompt = "Elastic Server Login";

            return elasticDestination;
        }
        #endregion
        #region Target operations

        /// <summary>
        /// Both Login and Password must be non-empty; if either is missing, the settings carry no
        /// credentials at all.
        /// </summary>
        private Elasticsearch.Models.ElasticConnectionSettings BuildConnectionSettings()
        {
            var elasticSettings = new ElasticConnectionSettings();
            // create search client
            if (!string.IsNullOrEmpty(Login) && !string.IsNullOrEmpty(Password))
            {
                // basic auth
                elasticSettings = new BasicAuthenticationElasticConnectionSettings(Login, Password);
            }

            return elasticSettings;
        }

        #endregion
        #region Helpers
        /// <summary>
        /// Address and timeout are set after the authentication choice, so they apply to both
        /// settings types; id is passed through unchanged.
        /// </summary>
        public override ElasticIndexManager CreateIndexManager(string elasticServerAddress, string indexName, int id, int timeout)
        {
            var elasticSettings = BuildConnectionSettings();
            elasticSettings.Address = elasticServerAddress;
            elasticSettings.TimeoutInSeconds = timeout;
            return new ElasticIndexManager(indexName, id, elasticSettings);
        }
    }
    #endregion
}
