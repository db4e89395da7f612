/*
 * Holds settable options for a vector field: type, algorithm, dimension count and optional
 * advanced settings text.
 */
namespace RallaRen.AzureSearch.Indexing
{
    public class VectorParameters
    {
        public string FieldType { get; set; }
        public string Algorithm { get; set; }
        public int Dimensions { get; set; }
        public bool HasAdvancedSettings { get; set; }
        public string AdvancedSettings { get; set; }
    }
}
