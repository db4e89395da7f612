/*
 * Settings shared by several engines' metadata fields: a vector flag, the algorithm and dimension
 * count, and advanced settings kept as a string alongside their enable flag.
 */
namespace DorbeRex.Search.DataAccess
{
    public class SharedSearchEngineMetadataParameters : SpecificParameters
    {
        public bool IsVectorField { get; set; }
        public string Algorithm { get; set; }
        public int Dimensions { get; set; }
        public bool EnableAdvancedSettings { get; set; }
        public string AdvancedSettings { get; set; }
    }
}
