/*
 * Fixes the generic pair to a string key and CustomParameter value, adding no members.
 */
namespace DorbeRex.Search.Service.Interfaces.V4
{
    public class CustomParameterPair : CustomPair<string, CustomParameter>
    {
        public CustomParameterPair() { }

        public CustomParameterPair(string key, CustomParameter value) : base(key, value) { }
    }

}
