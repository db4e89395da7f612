namespace RallaRen.SolrIndexCommon.Utilities
{
    public enum SolrAction
    {
        // Creates a new document or overwrite any existing document with
        // the same Solr ID
        AddUpdate,

        /// <summary>
        /// Removes documents by id or by query.
        /// </summary>
        Delete,

        // Updates specific fields with new values while keeping the
        // rest of the document as-is
        PartialUpdate
    }

    /// <summary>
    /// Controls how the original text is placed in the POST body.
    /// </summary>
    public enum SolrGenerateBody
    {
        // Pull the original text to be used in the POST body
        RawText,

        // Pull the original text and break it into words without using NLP.
        // Each word becomes it's own document
        // (If hard matching is required then we would essentially index the same text with different metadata pulls "all" "actions" "anomalies" ect)
        TokenizedText,

        // Do not include the original text in the POST. Only supply the metadata
        None
    }
}
