/*
 * Names a security script and the principal kind, directory kind and minimum library version it
 * applies to; unset enum properties default to their zero members, User and AD.
 */
namespace DorbeRex.Search.Service.Interfaces
{
    public class SecurityScriptMapping
    {
        public string Script { get; set; }
        public PrincipalType Entity { get; set; }
        public TargetDirectoryType TargetDirectory { get; set; }
        public string LibraryMinVersion { get; set; }

        public enum PrincipalType
        {
            User = 0,
            Group
        };

        public enum TargetDirectoryType
        {
            AD = 0,
            AAD,
            All,
            MSS
        }
    }
}
