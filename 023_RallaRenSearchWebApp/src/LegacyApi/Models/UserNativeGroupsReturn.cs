/*
 * Return payload of the group web methods: group strings plus error and trace text.
 */
namespace RallaRen.Search.WebApp.LegacyApi.Models
{
    public class UserNativeGroupsReturn
    {

        public string[] groups;
        public int maxSecurityLevel;

        public bool error = false;
        public string errorMessage = "";

        public string traceMessage = "";
    }
}
