/*
 * Returns the stored default value cast to bool, for bool-typed parameters.
 */
namespace DorbeRex.Search.Service.Interfaces.V4
{
    public class BoolParameter : CustomParameter<bool>
    {
        public override bool GetDefaultValue()
        {
            return (bool)DefaultValue;
        }
    }
}
