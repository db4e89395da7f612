using RallaRen.Search.Security.Interfaces;

namespace RallaRen.Search.Security.ActiveDirectory
{
    /// <summary>
    /// Active directory user or group; immutable. The SID is the internal identifier, the
    /// "domain\name" account the display identifier.
    /// </summary>
    public abstract class ADIdentity : IIdentity
    {
        protected ADIdentity(string sid, string name, string distinguishedName, bool disabled)
        {
            InternalIdentifier = sid;
            DisplayIdentifier = name;
            DistinguishedName = distinguishedName;
            Disabled = disabled;
        }

        public string InternalIdentifier { get; }

        public string DisplayIdentifier { get; }

        public string DistinguishedName { get; }

        public bool Disabled { get; }
    }
}
