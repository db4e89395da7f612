namespace DorbeRex.Search.Common
{
    public class ScriptSetMetaHost : DorbeRex.Security.Common.ScriptBaseHost
    {
    }
}
