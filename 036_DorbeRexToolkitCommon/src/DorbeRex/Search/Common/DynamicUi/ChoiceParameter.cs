using DorbeRex.Search.Service.Interfaces.V4;

namespace DorbeRex.Search.Common.DynamicUi
{
    /// <summary>
    /// A setting picked from a list; DefaultValue is the Value of one of the choices.
    /// </summary>
    public class ChoiceParameter : CustomParameter
    {
        public ChoiceValue[] Choices { get; set; }

        public string DefaultValue { get; set; }
    }
}
