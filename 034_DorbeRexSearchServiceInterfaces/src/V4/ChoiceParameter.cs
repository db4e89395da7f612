/*
 * Holds selectable text/value choices and returns its default value converted to a string.
 */
namespace DorbeRex.Search.Service.Interfaces.V4
{
    public class ChoiceParameter : CustomParameter<string>
    {
        public ChoiceValue[] Choices { get; set; }

        public override string GetDefaultValue()
        {
            return System.Convert.ToString(DefaultValue);
        }
    }
}
