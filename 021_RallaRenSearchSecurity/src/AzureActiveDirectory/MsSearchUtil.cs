using System.Text.RegularExpressions;
using RallaRen.Search.Security.Interfaces;

namespace RallaRen.Search.Security.AzureActiveDirectory
{
    /// <summary>
    /// Naming and typing rules for the groups the search service keeps per connection.
    /// </summary>
    public class MsSearchUtil
    {
        private const int MaxGroupIdLength = 64;

        /// <summary>
        /// How many member requests run at the same time.
        /// </summary>
        public int MaxThreadCount { get; } = 4;

        /// <summary>
        /// The service's id for a source group: the prefixed template with every character that is
        /// not a letter or digit removed, at most 64 characters long.
        /// </summary>
        public string PrelucrateGroupId(string groupId)
        {
            var id = RemoveNonAlphanumericCharacters(MSSearchTargetDirectory.GROUPIDTEMPLATE.Replace("[GroupID]", groupId));
            return id.Length > MaxGroupIdLength ? id.Substring(0, MaxGroupIdLength) : id;
        }

        public string RemoveNonAlphanumericCharacters(string value)
        {
            return Regex.Replace(value ?? string.Empty, "[^a-zA-Z0-9]", string.Empty);
        }

        /// <summary>
        /// Member type of an external group: "externalGroup" for the service's own (prefixed)
        /// groups, "group" for directory groups, "user" otherwise.
        /// </summary>
        public string GetGraphAclType(IIdentity identity)
        {
            if (!(identity is IGroup))
                return "user";
            return (identity.InternalIdentifier ?? "").StartsWith(MSSearchTargetDirectory.GROUPIDTEMPLATE.Replace("[GroupID]", "")) ? "externalGroup" : "group";
        }

        /// <summary>
        /// "group" or "user", as stored in a remote identity's Type.
        /// </summary>
        public string GetRemoteIdentityType(IIdentity identity)
        {
            return identity is IGroup ? "group" : "user";
        }
    }
}
