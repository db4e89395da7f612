/*
 * Holds the content type id constant for blob items.
 */
namespace RallaRen.Connectors.AzureBlob.Business.Models
{
    public  class ContentTypeId
    {
        public const string Blob = "BLOB_CONTENT_TYPE";
    }
}
