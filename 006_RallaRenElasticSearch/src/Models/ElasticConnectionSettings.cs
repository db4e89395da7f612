namespace RallaRen.Elasticsearch.Models
{
    /// <summary>
    /// Base connection settings; subclasses choose the authentication scheme.
    /// </summary>
    public class ElasticConnectionSettings
    {
        public string Address { get; set; }

        public int TimeoutInSeconds { get; set; }

        /// <summary>
        /// When true, the HttpWebRequest client is intended in place of the HttpClient one.
        /// </summary>
        public bool UseHttpWebRequests { get; set; }

        public ElasticConnectionSettings()
        {
            #region Default Values

            Address = "http://localhost:9200";
            TimeoutInSeconds = 30;
            UseHttpWebRequests = false;

            #endregion Default Values
        }
    }
}
