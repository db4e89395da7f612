/*
 * Binds the generic pair to string keys and string values.
 */
namespace DorbeRex.Search.Service.Interfaces.V4
{
    public class ChoicePair : CustomPair<string, string>
    {
        public ChoicePair() { }
        public ChoicePair(string key, string value)
            : base(key, value) { }
    }
}
