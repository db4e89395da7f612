namespace DorbeRex.Search.Common
{
    public class ScriptACLHost : DorbeRex.Security.Common.ScriptBaseHost
    {
    }
}
