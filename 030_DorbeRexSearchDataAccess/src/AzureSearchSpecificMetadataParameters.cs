/*
 * Settings for Azure-specific field metadata: a vector flag, field type, algorithm, dimensions,
 * and an advanced-settings string with a flag to enable it.
 */
namespace DorbeRex.Search.DataAccess
{
    public class AzureSearchSpecificMetadataParameters : SpecificParameters
    {
        public bool IsVectorField { get; set; }
        public string FieldType { get; set; }
        public string Algorithm { get; set; }
        public int Dimensions { get; set; }
        public bool EnableAdvancedSettings { get; set; }
        public string AdvancedSettings { get; set; }
    }
}
