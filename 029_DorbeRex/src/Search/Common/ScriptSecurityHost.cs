namespace DorbeRex.Search.Common
{
    public class ScriptSecurityHost : DorbeRex.Security.Common.ScriptBaseHost
    {
    }
}
