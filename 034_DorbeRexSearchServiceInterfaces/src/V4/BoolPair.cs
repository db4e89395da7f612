/*
 * Binds the generic pair to string keys and bool values.
 */
namespace DorbeRex.Search.Service.Interfaces.V4
{
    public class BoolPair : CustomPair<string, bool>
    {
        public BoolPair() { }

        public BoolPair(string key, bool value)
            : base(key, value) { }
    }
}
