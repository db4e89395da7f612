/*
 * Configures an OpenSearch destination on AWS whose access key and secret key are typed into the
 * standard login and password fields. GetDiscoveryInfo relabels those fields and asks for the
 * endpoint, timeout and region. CreateIndexManager combines the stored region with Login and
 * Password into AWS connection settings for a new ElasticIndexManager.
 */
using RallaRen.Elasticsearch.Models;
using RallaRen.ElasticSearch.Indexing.Managers;
using DorbeRex.Search.Common.DynamicUi;
using DorbeRex.Search.Common;
using DorbeRex.Search.DataAccess;
using System.Collections.Generic;

namespace RallaRen.ElasticSearch.ConnectorsExtension
{
    public class AwsOpensearchTarget : OpensearchTargetBase
    {
        public AwsOpensearchTarget(ContentItem contentItem, IDalServiceFactory dalServiceFactory) : base(contentItem, dalServiceFactory)
        {
            
        }
        
        public AwsOpensearchTarget() : base()
        {
            
        }

        public override iDestinationExtensibleUI GetDiscoveryInfo()
        {
            var res = base.GetDiscoveryInfo();
            res.allowADOption = false;
            res.allowEveryoneOption = false;
            res.allowNativeOption = false;

            // AwsRegion is the only parameter CreateIndexManager reads by Id, so this Id must stay
            // in step with the lookup there.
            res.StringParameters = new List<StringParameter>()
            {
                new StringParameter() { Id = "ElasticUrl", Description = "Enter the AWS OpenSearch Domain endpoint.", Prompt = "AWS OpenSearch Domain endpoint", Required = true },                
                new StringParameter() { Id = "ElasticConnection", Description = "Enter the maximum time allowed to establish a connection with the client (seconds).", Prompt = "AWS OpenSearch connection timeout", Required = false },
                new StringParameter(){ Id = "AwsRegion", Description = "Enter the AWS region code. Please visit https://docs.aws.amazon.com/general/latest/gr/rande.html for a list of possible values", Prompt = "AWS Region", Required = true }
            };

            // Login stays enabled, unlike the credentials-file target, because CreateIndexManager
            // takes the access key from Login and the secret key from Password.
            res.Login = true;
            res.LoginPrompt = "AWS Access Key";
            res.LoginDesc = "Enter your AWS secret key as password";
            
            return res;
        }

        public override ElasticIndexManager CreateIndexManager(string elasticServerAddress, string indexName, int id, int timeout)
        {
            // The cast throws if AwsRegion was stored as a non-string value; the service name "es"
            // is the same for every instance.
            var elasticConnectionSettings = new AWSElasticConnectionSettings(awsServiceName: "es",
                    (string)DestItem.CustomParameterValues["AwsRegion"],
                    accessKey: Login,
                    secretKey: Password)
            {
                Address = elasticServerAddress,
                TimeoutInSeconds = timeout,
            };
            return new ElasticIndexManager(indexName, id, elasticConnectionSettings);
        }
    }
}
