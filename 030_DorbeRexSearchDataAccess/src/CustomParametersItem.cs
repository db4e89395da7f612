/*
 * Stored set of generic connection parameters: four string slots, four boolean slots and four
 * choice slots, with the first of each unsuffixed. The class applies no rules to the values.
 */
namespace DorbeRex.Search.DataAccess
{
    public class CustomParametersItem : ItemBase
    {
        public string WSConnParamValue { get; set; }
        public string WSConnParamValue2 { get; set; }
        public string WSConnParamValue3 { get; set; }
        public string WSConnParamValue4 { get; set; }
        public bool WSConnBoolParamValue { get; set; }
        public bool WSConnBoolParamValue2 { get; set; }
        public bool WSConnBoolParamValue3 { get; set; }
        public bool WSConnBoolParamValue4 { get; set; }
        public string WSChoiceValue { get; set; }
        public string WSChoiceValue2 { get; set; }
        public string WSChoiceValue3 { get; set; }
        public string WSChoiceValue4 { get; set; }
    }
}
