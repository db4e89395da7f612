/*
 * Bundles a blob's URL with its download info and properties, as returned by the file reads of
 * IBlobServiceClient.
 */
using Azure.Storage.Blobs.Models;

namespace RallaRen.Connectors.AzureBlob.Business.Models
{
    public class BlobResult
    {
        public string Url { get; set; }
        public BlobDownloadInfo DownloadInfo { get; set; }
        public BlobProperties Properties { get; set; }
    }
}
