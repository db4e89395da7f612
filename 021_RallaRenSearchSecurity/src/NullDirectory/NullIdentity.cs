using RallaRen.Search.Security.Interfaces;

namespace RallaRen.Search.Security.NullDirectory
{
    /// <summary>
    /// Represents a null or placeholder user/group in the security context
    /// </summary>
    public class NullIdentity : IGroup, IUser
    {
        public string InternalIdentifier { get; set; }
        public string DisplayIdentifier { get; set; }
        public bool Disabled { get; set; }
    }
}
