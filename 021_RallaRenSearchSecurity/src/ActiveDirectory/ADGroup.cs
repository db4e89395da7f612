using RallaRen.Search.Security.Interfaces;

namespace RallaRen.Search.Security.ActiveDirectory
{
    /// <summary>
    /// Active directory group
    /// </summary>
    public class ADGroup : ADIdentity, IGroup
    {
        public ADGroup(string sid, string name, string distinguishedName, bool disabled)
            : base(sid, name, distinguishedName, disabled)
        {
        }
    }
}
