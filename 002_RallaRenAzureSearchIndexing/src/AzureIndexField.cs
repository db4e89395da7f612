namespace RallaRen.AzureSearch.Indexing
{
    /// <summary>
    /// A metadata field as the index manager turns it into an index field.
    /// </summary>
    public class AzureIndexField
    {
        public string Name { get; set; }
        public string Type { get; set; }
        public bool IsActive { get; set; }
        public bool IsMultiValue { get; set; }
        public string Analyzer { get; set; }
        public bool IsRetrievable { get; set; }
        public bool IsFilterable { get; set; }
        public bool IsSortable { get; set; }
        public bool IsFacetable { get; set; }
        public bool IsSearchable { get; set; }
        public bool FullTextIndex { get; set; }
        public bool IsVectorField { get; set; }
        public VectorParameters VectorParameters { get; set; }
    }
}
