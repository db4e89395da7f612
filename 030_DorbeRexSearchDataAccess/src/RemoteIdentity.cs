namespace DorbeRex.Search.DataAccess
{
    /// <summary>
    /// A user or group as seen in the external directory.
    /// </summary>
    public class RemoteIdentity
    {
        public string InternalIdentifier { get; set; }
        public string DisplayIdentifier { get; set; }
        public bool Disabled { get; set; }
        /// <summary>
        /// The shown code uses "user" or "group".
        /// </summary>
        public string Type { get; set; }
    }
}
