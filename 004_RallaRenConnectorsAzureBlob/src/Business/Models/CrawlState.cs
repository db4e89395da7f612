/*
 * Marks where a crawl of a container stopped. Equals is true only when content id, container id
 * and continuation token all match, with strings compared ordinally, and is false for null or any
 * other type.
 */
namespace RallaRen.Connectors.AzureBlob.Business.Models
{
    public class CrawlState
    {
        public int ContentId { get; set; }

        public string ContainerId { get; set; }

        public string ContinuationToken { get; set; }

        public override bool Equals(object obj)
        {
            var other = obj as CrawlState;
            if (other == null)
            {
                return false;
            }

            return this.ContentId == other.ContentId &&
                this.ContainerId == other.ContainerId &&
                this.ContinuationToken == other.ContinuationToken;
        }
    }
}
