/*
 * Names the Elasticsearch and OpenSearch field types for vector and semantic-text fields as string
 * constants.
 */
namespace RallaRen.ElasticSearch.Indexing.Helpers
{
    public static class Constants
    {
        // https://opensearch.org/docs/latest/field-types/supported-field-types/knn-vector/
        public const string KnnVector = "knn_vector";

        public const string DenseVector = "dense_vector";

        // https://opensearch.org/docs/latest/field-types/supported-field-types/semantic/
        public const string SemnaticText = "semantic_text";
    }
}
