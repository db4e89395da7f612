namespace RallaRen.Elasticsearch.Models
{
    /// <summary>
    /// Settings that select AWS SigV4 signing; all four values go into the signature.
    /// </summary>
    public class AWSElasticConnectionSettings : ElasticConnectionSettings
    {
        public string Service { get; set; }
        public string Region { get; set; }
        public string AccessKey { get; set; }
        public string SecretAccessKey { get; set; }

        public AWSElasticConnectionSettings(string service, string region, string accessKey, string secretAccessKey)
        {
            Service = service;
            Region = region;
            AccessKey = accessKey;
            SecretAccessKey = secretAccessKey;
        }
    }
}
