/*
 * Connection settings carrying the AWS service name, region and key pair. HttpClientBasedClient
 * passes these to AWSSigningClientHandler, while address and timeout keep the base defaults unless
 * set.
 */
namespace RallaRen.Elasticsearch.Models
{
    public class AWSElasticConnectionSettings : ElasticConnectionSettings
    {
        public string Service { get; set; }
        public string Region { get; set; }
        public string AccessKey { get; set; }
        public string SecretAccessKey { get; set; }

        public AWSElasticConnectionSettings(string awsServiceName, string region, string accessKey, string secretKey)
        {
            Service = awsServiceName;
            Region = region;
            AccessKey = accessKey;
            SecretAccessKey = secretKey;
        }
    }
}
