namespace DorbeRex.Search.Common.DynamicUi
{
    /// <summary>
    /// A text setting, on one line or several.
    /// </summary>
    public class StringParameter : CustomParameter
    {
        public bool IsMultiLine { get; set; }

        public int NumberOfLines { get; set; }

        public string DefaultValue { get; set; }
    }
}
