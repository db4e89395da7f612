#region Using Directives
using System;
#endregion

namespace DorbeRex.Search.Common
{
    /// <summary>
    /// This delegate is the blue print for compiled script fields. Script fields are set to refer to compiled methods. This 
    /// ultra fast delegate is initizalized within the script parser API, the only trick is the unpacking of the ScriptHost.
    /// We only send what we are pormised to use in a script field. The escaped slashes are used for labels who contain characters within them.
    /// </summary>
    /// <param name="isc">This normally refer to the host script itself</param>
    /// <param name="Host">This is always the authority on user/groups/fields</param>
    /// <param name="s">This is the original string, we never forward the string within the host, we unpack it and pass it to the method as the required type</param>
    /// <param name="ex">This is an escaped string representing a label, labels contain blackets i.e. {} thus started and ended, we pass the original in the case that it contains quotes and demilers.</param>
    /// <returns>Always returns an object, we then typecast to the expected type</returns>
    delegate Object ScriptProcessField(IScript isc,ScriptHost Host, string s, string ex);

}
