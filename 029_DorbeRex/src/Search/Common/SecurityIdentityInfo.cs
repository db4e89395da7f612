/*
 * Holds one identity's ID with allow, full-control and group flags.
 */
namespace DorbeRex.Search.Common
{
    public class SecurityIdentityInfo
    {
        public string ID;
        public bool IsAllowed;
        public bool IsFullControl;
        public bool IsGroup;
    }
}
