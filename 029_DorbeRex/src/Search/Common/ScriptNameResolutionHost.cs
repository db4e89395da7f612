namespace DorbeRex.Search.Common
{
    public class ScriptNameResolutionHost : DorbeRex.Security.Common.ScriptBaseHost
    {
    }
}
