using DorbeRex.Security.Common;

namespace DorbeRex.Search.Common
{
    /// <summary>
    /// The HOST of a real-time security script.
    /// </summary>
    public class ScriptSecurityHost : ScriptBaseHost
    {
    }
}
