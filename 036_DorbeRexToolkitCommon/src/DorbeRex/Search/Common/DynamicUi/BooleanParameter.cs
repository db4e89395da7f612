namespace DorbeRex.Search.Common.DynamicUi
{
    /// <summary>
    /// A yes/no setting shown as a check box with its own prompt.
    /// </summary>
    public class BooleanParameter : CustomParameter
    {
        public bool DefaultValue { get; set; }

        public string CheckboxPrompt { get; set; }
    }
}
