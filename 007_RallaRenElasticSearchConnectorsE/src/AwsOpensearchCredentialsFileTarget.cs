/*
 * Configures an OpenSearch destination on AWS whose keys come from a named profile in a
 * credentials file instead of from the login fields. GetDiscoveryInfo declares the parameters the
 * user fills in. CreateIndexManager later reads three of them back from
 * DestItem.CustomParameterValues by the same Ids. It loads the profile through
 * AwsCredentialsProfileHelper and hands AWS connection settings to a new ElasticIndexManager.
 */
using RallaRen.Elasticsearch.Models;
using RallaRen.ElasticSearch.ConnectorsExtension.Helpers;
using RallaRen.ElasticSearch.Indexing.Managers;
using DorbeRex.Search.Common.DynamicUi;
using DorbeRex.Search.Common;
using DorbeRex.Search.DataAccess;
using System.Collections.Generic;

namespace RallaRen.ElasticSearch.ConnectorsExtension
{
    public class AwsOpensearchCredentialsFileTarget: OpensearchTargetBase
    {
        public AwsOpensearchCredentialsFileTarget(ContentItem contentItem, IDalServiceFactory dalServiceFactory) : base(contentItem, dalServiceFactory)
        {
            
        }
        
        public AwsOpensearchCredentialsFileTarget() : base()
        {
            
        }

        public override iDestinationExtensibleUI GetDiscoveryInfo()
        {
            var res = base.GetDiscoveryInfo();
            res.allowADOption = false;
            res.allowEveryoneOption = false;
            res.allowNativeOption = false;
            // Login is turned off because CreateIndexManager never reads Login or Password; both
            // keys come from the profile instead.
            res.Login = false;

            // The Ids AwsProfileName, CredentialsLocationFile and AwsRegion are the keys
            // CreateIndexManager looks up, so renaming one breaks that lookup; ElasticUrl and
            // ElasticConnection are not read in this class.
            res.StringParameters = new List<StringParameter>()
            {
                new StringParameter() { Id = "AwsProfileName", Description = "Enter AWS profile name", Prompt = "AWS profile name", Required = true },
                new StringParameter() { Id = "CredentialsLocationFile", Description = "Enter credentials location file", Prompt = "Credentials location file", Required = true },
                new StringParameter(){ Id = "AwsRegion", Description = "Enter the AWS region code. Please visit https://docs.aws.amazon.com/general/latest/gr/rande.html for a list of possible values", Prompt = "AWS Region", Required = true },
                new StringParameter() { Id = "ElasticUrl", Description = "Enter the Open Search index URL that will be used to store the item data.", Prompt = "Open Search Index URL", Required = true },
                new StringParameter() { Id = "ElasticConnection", Description = "Enter a global maximum time a connection may take for the Open Search client (seconds).", Prompt = "Open Search connection timeout", Required = false },
            };
            
            return res;
        }

        public override ElasticIndexManager CreateIndexManager(string elasticServerAddress, string indexName, int id, int timeout)
        {
            // The casts assume both values are stored as strings; a value of any other type throws
            // InvalidCastException here.
            var awsProfileName = (string)DestItem.CustomParameterValues["AwsProfileName"];
            var credentialsLocationFile = (string)DestItem.CustomParameterValues["CredentialsLocationFile"];
            
            // The result is indexed by AccessKey and SecretKey below, so the helper's result must
            // carry both entries.
            var awsCreds = AwsCredentialsProfileHelper.GetAwsCredentialsProfile(awsProfileName, credentialsLocationFile);
            
            // The region is read straight from AwsRegion, while address and timeout come from the
            // caller's arguments rather than from ElasticUrl or ElasticConnection in this method.
            var elasticConnectionSettings = new AWSElasticConnectionSettings(awsServiceName: "es",
                (string)DestItem.CustomParameterValues["AwsRegion"],
                accessKey: awsCreds["AccessKey"],
                secretKey: awsCreds["SecretKey"])
            {
                Address = elasticServerAddress,
                TimeoutInSeconds = timeout,
            };
            return new ElasticIndexManager(indexName, id, elasticConnectionSettings);
        }
    }
}
