/*
 * Holds one choice as a text string and a value string.
 */
namespace DorbeRex.Search.Service.Interfaces.V4
{
    public class ChoiceValue
    {
        public string Text { get; set; }
        public string Value { get; set; }
    }
}
