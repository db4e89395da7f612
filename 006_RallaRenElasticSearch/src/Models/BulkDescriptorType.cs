/*
 * The four action kinds an entry in an Elasticsearch bulk request can carry.
 */
namespace RallaRen.Elasticsearch.Models
{
    public enum BulkDescriptorType
    {
        Index,
        Create,
        Update,
        Delete
    }
}
