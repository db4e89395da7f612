/*
 * Describes one filter condition by field, value, operator and SQL parameter name, each defaulting
 * to an empty string instead of null.
 */
namespace DorbeRex.Search.DataAccess.Filtering
{
    public class FilterMappingInfo
    {
        public string FieldName { get; set; } = "";
        public string FieldValue { get; set; } = "";
        public string Operator { get; set; } = "";
        public string ParameterName { get; set; } = "";
    }
}
